namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PKCS12KDFParam
    {
        public int hashalgo;
        public int flag;
        public int id;
        public IntPtr salt;
        public int saltlen;
        public int iter;
    }
}
