namespace Weltano.Pki
{
    using System;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Owns one native SM9 user key handle. Dispose() releases it,
    /// or the finalizer through Dispose(false).
    /// </summary>
    public class SM9UserKey : CriticalFinalizerObject, IDisposable
    {
        IntPtr handle;
        bool disposed;

        /// <summary>
        /// Takes over the native handle as given, with no zero check.
        /// </summary>
        internal SM9UserKey(IntPtr h)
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

        ~SM9UserKey()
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
                Interop.weltano_sm9_userkey_free(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }
    }
}
