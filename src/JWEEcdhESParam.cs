namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct JWEEcdhESParam
    {
        public IntPtr partyUInfo;
        public int partyUInfoLength;
        public IntPtr partyVInfo;
        public int partyVInfoLength;
    }
}
