namespace Weltano.Pki
{
    using System;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Owns one native certificate handle. Dispose() releases it,
    /// or the finalizer through Dispose(false).
    /// </summary>
    public class Certificate : CriticalFinalizerObject, IDisposable
    {
        IntPtr handle;
        bool disposed;

        /// <summary>
        /// Loads a certificate from its DER or PEM encoding.
        /// </summary>
        public Certificate(byte[] encode)
        {
            handle = Interop.WeltanoPKICertNewCertificate(encode, encode.Length);
            if (handle == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKICertNewCertificate Fail");
            }
        }

        /// <summary>
        /// Takes over the native handle as given, with no zero check.
        /// </summary>
        internal Certificate(IntPtr h)
        {
            handle = h;
        }

        internal IntPtr Handle
        {
            get
            {
                return handle;
            }
        }

        ~Certificate()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (handle != IntPtr.Zero)
            {
                Interop.WeltanoPKICertFreeCert(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }
    }
}
