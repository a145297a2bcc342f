namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GenDHParam
    {
        public IntPtr p;
        public int pLen;
        public IntPtr q;
        public int qLen;
        public IntPtr g;
        public int gLen;
        public int temp;
        public IntPtr reserve;
    }
}
