namespace Weltano.Pki
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ZUCParam
    {
        public int count;
        public int bearer;
        public int direction;
        public int unusedBits;
    }
}
