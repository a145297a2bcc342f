using System;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
    partial class Interop
    {
        #region bas类型定义

        /// <summary>
        /// StdCall must match the native caller's convention, or the stack is unbalanced on return;
        /// keep the delegate alive while registered.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void WeltanoMonitorDeviceCallback(IntPtr context, int isPullOut, IntPtr hDevice);

        /// <summary>
        /// sn is a native pointer, read it before returning since its lifetime is the caller's.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void WeltanoDevicePullOutCallback(IntPtr context, int isPullOut, int type, IntPtr sn);

        #endregion
    }
}
