namespace Weltano.Pki
{
    using System;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Owns one native key pair handle. Only Dispose() releases it.
    /// </summary>
    public class KeyPair : CriticalFinalizerObject, IDisposable
    {
        IntPtr handle;
        bool disposed;

        /// <summary>
        /// Takes over the native handle as given, with no zero check.
        /// </summary>
        internal KeyPair(IntPtr h)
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

        ~KeyPair()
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
            if (disposing)
            {
                // No native free is declared for key pairs; the handle is only dropped.
                handle = IntPtr.Zero;
                disposed = true;
            }
        }
    }
}
