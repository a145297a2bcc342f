namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ImportKeyParam
    {
        public int pubkeyencalgo;
        public IntPtr pubkeyencparam;
        public IntPtr param;
    }
}
