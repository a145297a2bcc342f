namespace Weltano.Pki
{
    using System;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Owns one native enveloped data handle. Dispose() releases it,
    /// or the finalizer through Dispose(false).
    /// </summary>
    public class EnvelopedData : CriticalFinalizerObject, IDisposable
    {
        IntPtr handle;
        bool disposed;

        public EnvelopedData(bool isEncrypt)
        {
            handle = Interop.WeltanoPKIMsgNewEnvelopedData(isEncrypt ? 1 : 0);
            if (handle == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIMsgNewEnvelopedData Fail");
            }
        }

        /// <summary>
        /// Takes over the native handle as given, with no zero check.
        /// </summary>
        internal EnvelopedData(IntPtr h)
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

        ~EnvelopedData()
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
                Interop.WeltanoPKIMsgFreeEnvelopedData(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }

        /// <summary>
        /// Adds a recipient certificate.
        /// </summary>
        public void AddCert(Certificate cert)
        {
            int ret = Interop.WeltanoPKIMsgEnvelopedDataAddCert(handle, cert.Handle);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataAddCert Fail");
            }
        }
    }
}
