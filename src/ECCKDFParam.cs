namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ECCKDFParam
    {
        public int hashalgo;
        public IntPtr sharedinfo;
        public int sharedinfolen;
    }
}
