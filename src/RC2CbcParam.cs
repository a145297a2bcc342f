namespace Weltano.Pki
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RC2CbcParam
    {
        public int effectiveKeyBits;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] iv;
    }
}
