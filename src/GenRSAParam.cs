namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GenRSAParam
    {
        public IntPtr e;
        public int eLen;
        public int m_temp;
        public IntPtr reserve;
    }
}
