/*
 * Sequential layout passes these fields to native code in the declared order; the nonce is always
 * marshalled as 256 inline bytes, with nonceLen carried beside it.
 */
namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Parameter block passed to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CcmParam
    {
        public int tLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] nonce;
        public int nonceLen;
        public IntPtr adata;
        public int adataLen;
        public long p;
        public IntPtr reserve;
    }
}
