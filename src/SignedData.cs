namespace Weltano.Pki
{
    using System;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Owns one native signed data handle. Dispose() releases it,
    /// or the finalizer through Dispose(false).
    /// </summary>
    public class SignedData : CriticalFinalizerObject, IDisposable
    {
        IntPtr handle;
        bool disposed;

        public SignedData(bool isSign)
        {
            handle = Interop.WeltanoPKIMsgNewSignedData(isSign ? 1 : 0);
            if (handle == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIMsgNewSignedData Fail");
            }
        }

        /// <summary>
        /// Takes over the native handle as given, with no zero check.
        /// </summary>
        internal SignedData(IntPtr h)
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

        ~SignedData()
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
                Interop.WeltanoPKIMsgFreeSignedData(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }

        /// <summary>
        /// Sets the signer: the key that matches cert, opened with pwd (null when it has none).
        /// </summary>
        public void SetSignCert(Certificate cert, string pwd)
        {
            int ret = InteropHelper.WeltanoPKIMsgSignedDataSetSignCert(handle, cert.Handle, pwd);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataSetSignCert Fail");
            }
        }
    }
}
