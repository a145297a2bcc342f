namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GcmParam
    {
        public int tLen;
        public IntPtr iv;
        public int ivLen;
        public IntPtr aad;
        public int aadLen;
    }
}
