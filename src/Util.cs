namespace Weltano.Pki
{
    public static class Util
    {
        /// <summary>
        /// The native library's last error code.
        /// </summary>
        public static int GetLastError()
        {
            return Interop.WeltanoPKIGetLastError();
        }
    }
}
