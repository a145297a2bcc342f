namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OAEPParam
    {
        public int hashalgo;
        public int mgfalgo;
        public IntPtr label;
        public int labellen;
    }
}
