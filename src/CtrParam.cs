namespace Weltano.Pki
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CtrParam
    {
        public int bitCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] iv;
    }
}
