/*
 * Wraps one native MIME entity handle so it can be built, serialized, signed, encrypted, verified
 * and decrypted from managed code. An instance gets its handle by creating an empty entity of a
 * given type, by decoding encoded bytes, or by adopting a handle returned from Sign or Encrypt.
 * The handle is then passed unchanged to each native call, and it is freed exactly once, by
 * Dispose or by the finalizer. The static methods take no handle and only transform byte ranges
 * for quoted-printable and header-extension encoding.
 */
using System;
using System.Runtime.ConstrainedExecution;

namespace Weltano.Pki
{
    public class SMime : CriticalFinalizerObject, IDisposable
    {
        public const int MimeHeaderExtsEncodeQ = 1;
        public const int MimeHeaderExtsEncodeB = 2;
        public const int MimeTypeBasic = 0;
        public const int MimeTypeMultiPart = 1;
        public const int MimeTypeMessage = 2;

        /// <summary>
        /// Native entity owned by this instance; set to IntPtr.Zero once freed, so a zero value
        /// means either never obtained or already released.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Guards Dispose(bool) so that a second Dispose, or the finalizer after an explicit
        /// Dispose, does nothing.
        /// </summary>
        private bool disposed;

        public SMime(int type)
        {
            this.handle = Weltano.Pki.Interop.WeltanoPKIMsgNewMime(type);

            // The native creator returns only a handle, not a status, so failure is detected by a
            // zero handle and reported with code 0.
            if (this.handle == IntPtr.Zero)
                throw new PkiException(0, "WeltanoPKIMsgNewMime Fail");

            return;
        }

        public SMime(byte[] encode, int offset, int length)
        {
            this.handle = InteropHelper.WeltanoPKIMsgDecodeMime(encode, offset, length);
            
            // Undecodable input is reported the same way as a failed creation: a zero handle
            // raises PkiException with code 0.
            if (this.handle == IntPtr.Zero)
                throw new PkiException(0, "WeltanoPKIMsgDecodeMime Fail");

            return;
        }

        /// <summary>
        /// encode.Length is evaluated before any constructor body runs, so a null array throws
        /// NullReferenceException before the native decoder is called.
        /// </summary>
        public SMime(byte[] encode): this(encode, 0, encode.Length)
        {
        }

        /// <summary>
        /// Takes ownership of an existing handle without checking it for zero; this instance will
        /// free it on Dispose or finalization.
        /// </summary>
        internal SMime(IntPtr hMime)
        {
            this.handle = hMime;

            return;
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization; deriving
        /// from CriticalFinalizerObject makes this a critical finalizer.
        /// </summary>
        ~SMime()
        {
            Dispose(false);

            return;
        }

        public void Dispose()
        {
            Dispose(true);
            // Once the handle is freed the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);

            return;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;
            
            // The handle is freed and then cleared, so no later Dispose call can pass the same
            // pointer to the native free function again.
            if (this.handle != IntPtr.Zero)
            {
                Weltano.Pki.Interop.WeltanoPKIMsgFreeMime(this.handle);
                this.handle = IntPtr.Zero;
            }

            this.disposed = true;

            return;
        }

        public void AddHeader(int pos, string header)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeaderString(this.handle, pos, header);
            
            return;
        }

        public void AddHeader(string header)
        {
            // Same as AddHeader(pos, header) with the position fixed at int.MaxValue; the
            // overloads at 101 and 115 use the same convention.
            InteropHelper.WeltanoPKIMsgMimeAddHeaderString(this.handle, int.MaxValue, header);
            
            return;
        }

        public void AddHeader(int pos, string name, string value)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(this.handle, pos, name, value);
            
            return;
        }

        public void AddHeader(string name, string value)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(this.handle, int.MaxValue, name, value);
            
            return;
        }

        public void AddHeader(int pos, string name, string value, string[] param)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(this.handle, pos, name, value, param);
            
            return;
        }

        public void AddHeader(string name, string value, string[] param)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(this.handle, int.MaxValue, name, value, param);
            
            return;
        }

        public void SetBody(string body)
        {
            InteropHelper.WeltanoPKIMsgMimeSetBody(this.handle, body);

            return;
        }

        public void SetBoundary(string boundary)
        {
            InteropHelper.WeltanoPKIMsgMimeSetBoundary(this.handle, boundary);

            return;
        }

        public void AddSubEntity(SMime subMime)
        {
            // Passes the child's raw handle to the native call; any status other than 1 is thrown,
            // with that status as the PkiException code.
            int retValue = Weltano.Pki.Interop.WeltanoPKIMsgMimeAddSubEntity(this.handle, subMime.handle);

            if (retValue != 1)
                throw new PkiException(retValue, "WeltanoPKIMsgMimeAddSubEntity Fail");

            return;
        }

        public byte[] Encode()
        {
            return InteropHelper.WeltanoPKIMsgMimeEncode(this.handle);
        }

        public SMime Sign(SignedData signedData, bool detached)
        {
            // The signed result is a separate native entity returned as a new handle; if wrapping
            // it throws, the handle is freed here so it is not leaked.
            IntPtr hMime = InteropHelper.WeltanoPKIMsgMimeSign(this.handle, signedData.Handle, detached);

            try
            {
                SMime mime = new SMime(hMime);
                return mime;
            }
            catch (Exception e)
            {
                Weltano.Pki.Interop.WeltanoPKIMsgFreeMime(hMime);
                throw e;
            }
        }

        public SMime Encrypt(EnvelopedData envelopedData)
        {
            // Same pattern as Sign: the encrypted entity comes back as a new handle, which is
            // freed if wrapping it fails.
            IntPtr hMime = InteropHelper.WeltanoPKIMsgMimeEncrypt(this.handle, envelopedData.Handle);

            try
            {
                SMime mime = new SMime(hMime);
                return mime;
            }
            catch (Exception e)
            {
                Weltano.Pki.Interop.WeltanoPKIMsgFreeMime(hMime);
                throw e;
            }
        }

        public int Type
        {
            get
            {
                return Weltano.Pki.Interop.WeltanoPKIMsgMimeGetType(this.handle);
            }
        }

        public string[] GetHeaderString()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetHeaderString(this.handle);
        }

        public int GetHeaderCount()
        {
            return Weltano.Pki.Interop.WeltanoPKIMsgMimeGetHeaderCount(this.handle);
        }

        public void DeleteHeader(int index)
        {
            // Success is status 1; any other value, including a failure caused by an out-of-range
            // index, surfaces as a PkiException carrying that status.
            int retValue = Weltano.Pki.Interop.WeltanoPKIMsgMimeDeleteHeader(this.handle, index);

            if (retValue != 1)
                throw new PkiException(retValue, "WeltanoPKIMsgMimeDeleteHeader Fail");

            return;
        }

        public string GetBody()
        {
            // The body is always read with the charset name "UTF-8"; this wrapper offers no other
            // charset.
            return InteropHelper.WeltanoPKIMsgMimeGetBody(this.handle, "UTF-8");
        }

        public string GetBoundary()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetBoundary(this.handle);
        }

        public Smime[] GetSubEntity()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetSubEntity(this.handle);
        }

        public bool IsSign(out bool detached)
        {
            return InteropHelper.WeltanoPKIMsgMimeIsSign(this.handle, out detached);
        }

        public SignedData Verify(Certificate cert, out bool detached, out byte[] tbs)
        {
            // A null cert is sent as IntPtr.Zero. detached and tbs are filled directly by the
            // native call, and the returned pointer is wrapped without a zero check.
            IntPtr signedData = InteropHelper.WeltanoPKIMsgMimeVerify(this.handle, cert == null ? IntPtr.Zero : cert.Handle, out detached, out tbs);
            
            return new SignedData(signedData);
        }

        public SignedData Verify(out bool detached, out byte[] tbs)
        {
            // Same as Verify(cert, ...) with cert fixed to null, so IntPtr.Zero is sent.
            IntPtr signedData = InteropHelper.WeltanoPKIMsgMimeVerify(this.handle, IntPtr.Zero, out detached, out tbs);
            
            return new SignedData(signedData);
        }

        public bool IsEncrypt()
        {
            return InteropHelper.WeltanoPKIMsgMimeIsEncrypt(this.handle);
        }

        public byte[] Decrypt(Device device, Certificate cert, out EnvelopedData envelopedData)
        {
            byte[] ret;
            IntPtr pEnveloped;

            // A null device or cert is sent as IntPtr.Zero. The decrypted bytes are the return
            // value, and the enveloped-data handle comes back separately through pEnveloped.
            ret = InteropHelper.WeltanoPKIMsgMimeDecrypt(this.handle, device == null ? IntPtr.Zero : device.Handle, cert == null ? IntPtr.Zero : cert.Handle, out pEnveloped);

            try
            {
                envelopedData = new EnvelopedData(pEnveloped);
            }
            catch (Exception e)
            {
                // If wrapping the enveloped-data handle fails, it is freed with the enveloped-data
                // free function rather than the MIME one, and the decrypted bytes are discarded.
                Weltano.Pki.Interop.WeltanoPKIMsgFreeEnvelopedData(pEnveloped);
                throw e;
            }

            return ret;
        }
        /// <summary>
        /// The Decrypt overloads below each forward to the three-argument form, passing null for
        /// any omitted device or cert.
        /// </summary>
        public byte[] Decrypt(Certificate cert, out EnvelopedData envelopedData)
        {
            return this.Decrypt(null, cert, out envelopedData);
        }

        public byte[] Decrypt(out EnvelopedData envelopedData)
        {
            return this.Decrypt(null, null, out envelopedData);
        }

        public byte[] Decrypt(Device device, out EnvelopedData envelopedData)
        {
            return this.Decrypt(device , null, out envelopedData);
        }

        /// <summary>
        /// Encodes only buf[offset .. offset+len); the overload at 289 covers the whole buffer and
        /// throws on a null buf when it reads buf.Length.
        /// </summary>
        public static byte[] QuotedPrintableEncode(byte[] buf, int offset, int len)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableEncode(buf, offset, len);
        }

        public static byte[] QuotedPrintableEncode(byte[] buf)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableEncode(buf, 0 , buf.Length);
        }

        public static byte[] QuotedPrintableDecode(byte[] buf, int offset, int len)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableDecode(buf, offset, len);
        }

        public static byte[] QuotedPrintableDecode(byte[] buf)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableDecode(buf, 0, buf.Length);
        }

        /// <summary>
        /// encode selects the encoding as an int code, which the native call interprets; charset is
        /// passed along as a name.
        /// </summary>
        public static byte[] MimeHeaderExtsEncode(string charset, int encode, byte[] buf, int offset, int len)
        {
            return InteropHelper.WeltanoPKIMsgMimeHeaderExtsEncode(charset, encode, buf, offset, len);
        }

        public static byte[] MimeHeaderExtsEncode(string charset, int encode, byte[] buf)
        {
            return InteropHelper.WeltanoPKIMsgMimeHeaderExtsEncode(charset, encode, buf, 0, buf.Length);
        }

        /// <summary>
        /// Reverses MimeHeaderExtsEncode for the given range, reporting the charset and encoding
        /// code it found through the out parameters.
        /// </summary>
        public static byte[] MimeHeaderExtsDecode(byte[] buf, int offset, int len, out string charset, out int encode)
        {
            return InteropHelper.WeltanoPKIMsgMimeHeaderExtsDecode(buf, offset, len, out charset , out encode);
        }

        public static byte[] MimeHeaderExtsDecode(byte[] buf, out string charset, out int encode)
        {
            return InteropHelper.WeltanoPKIMsgMimeHeaderExtsDecode(buf, 0, buf.Length, out charset , out encode);
        }

        private void GetHeader(IntPtr hMime, int index, out string name, out string value, out string[] param)
        {
            InteropHelper.WeltanoPKIMsgMimeGetHeader(this.handle, index, out name, out value, out param);
            return;
        }
    }
}
