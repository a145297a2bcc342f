namespace Weltano.Pki
{
    using System;

    /// <summary>
    /// Thrown when a native call fails; Code keeps the native error code.
    /// </summary>
    public class PkiException : Exception
    {
        int code;

        public PkiException(int code, string message) : base(message)
        {
            this.code = code;
        }

        public PkiException(int code)
        {
            this.code = code;
        }

        public int Code
        {
            get
            {
                return code;
            }
        }
    }
}
