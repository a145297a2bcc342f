namespace Weltano.Pki
{
    using System;
    using System.Runtime.ConstrainedExecution;

    /// <summary>
    /// Owns one native crypto device handle. Dispose() releases it,
    /// or the finalizer through Dispose(false).
    /// </summary>
    public class Device : CriticalFinalizerObject, IDisposable
    {
        IntPtr handle;
        bool disposed;

        /// <summary>
        /// Takes over the native handle as given, with no zero check.
        /// </summary>
        internal Device(IntPtr h)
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

        ~Device()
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
                Interop.WeltanoPKICryptoFreeDevice(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }

        /// <summary>
        /// Finds a device by type and serial number; null when no such device is found.
        /// </summary>
        public static Device FindDevice(int type, string sn, int flag)
        {
            IntPtr hDevice;
            int ret = InteropHelper.WeltanoPKICryptoFindDevice(type, sn, flag, out hDevice);
            // -25 means no device.
            if (ret == -25)
            {
                return null;
            }
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoFindDevice Fail");
            }
            return new Device(hDevice);
        }
    }
}
