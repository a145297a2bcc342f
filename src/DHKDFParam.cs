namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DHKDFParam
    {
        public int hashalgo;
        public IntPtr kekoid;
        public IntPtr partyainfo;
        public int partyainfolen;
    }
}
