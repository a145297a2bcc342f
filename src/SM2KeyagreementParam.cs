/*
 * Sequential layout mirrors a native parameter block: id and respid are pointers, each paired with
 * a bit count, and point is a pointer with a byte length.
 */
namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SM2KeyagreementParam
    {
        public int hashalgo;
        public IntPtr id;
        public int idbits;
        public IntPtr respid;
        public int respidbits;
        public int issender;
        public int reservepoint;
        public IntPtr point;
        public int pointlen;
    }
}
