/*
 * Wraps one native MIME entity handle and forwards each operation to Interop or InteropHelper with
 * that handle. An entity is created empty by type, decoded from bytes, or adopted from a handle
 * that Sign, Encrypt or a NewAttach factory got from native code, and in each case this object
 * frees it on disposal. Entities nest through AddSubEntity and GetSubEntity, are turned into
 * signed or enveloped entities by Sign and Encrypt, and are checked and opened with Verify and
 * Decrypt. The static members handle quoted-printable data and header encoding and need no handle.
 */
namespace Weltano.Pki
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security.Permissions;
    using System.Text;

    /// <summary>
    /// Owns one native MIME handle. Dispose() releases it, or the finalizer through Dispose(false).
    /// </summary>
    public class Smime : CriticalFinalizerObject, IDisposable
    {
        /// <summary>
        /// Values for the encode argument of MimeHeaderExtsEncode, choosing Q or B encoding.
        /// </summary>
        public const int MimeHeaderExtsEncodeQ = 1;
        public const int MimeHeaderExtsEncodeB = 2;
        /// <summary>
        /// Values for the type constructor, to compare with the Type property.
        /// </summary>
        public const int MimeTypeBasic = 0;
        public const int MimeTypeMultiPart = 1;
        public const int MimeTypeMessage = 2;

        /// <summary>
        /// Set by every constructor and reset to IntPtr.Zero once the native entity is freed.
        /// </summary>
        IntPtr handle;
        /// <summary>
        /// Makes release happen once, whichever of Dispose or the finalizer runs first.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Creates an empty entity of the given type. A zero handle throws, with the code taken
        /// from the native last error.
        /// </summary>
        public Smime(int type)
        {
            handle = Interop.WeltanoPKIMsgNewMime(type);
            if (handle == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIMsgNewMime Fail");
            }
        }

        /// <summary>
        /// A null array throws NullReferenceException here, because encode.Length is read before
        /// delegation.
        /// </summary>
        public Smime(byte[] encode) : this(encode, 0, encode.Length) { }

        /// <summary>
        /// Parses length bytes of encode, starting at offset, into a new entity; a parse failure
        /// throws with the native last error.
        /// </summary>
        public Smime(byte[] encode, int offset, int length)
        {
            handle = InteropHelper.WeltanoPKIMsgDecodeMime(encode, offset, length);
            if (handle == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIMsgDecodeMime Fail");
            }
        }

        /// <summary>
        /// Adopts hMime without checking it. From then on this object frees it, so the caller must
        /// not free it as well.
        /// </summary>
        internal Smime(IntPtr hMime)
        {
            handle = hMime;
        }

        /// <summary>
        /// Runs only if Dispose was not called, since Dispose suppresses finalization. The
        /// CriticalFinalizerObject base gives this finalizer the runtime's stronger guarantee that
        /// it is run.
        /// </summary>
        ~Smime()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both values of disposing release the same thing, the native handle. After the first
        /// call, any later call from either path returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (handle != IntPtr.Zero)
            {
                Interop.WeltanoPKIMsgFreeMime(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }

        /// <summary>
        /// The overloads without pos share each helper, with pos fixed at int.MaxValue.
        /// </summary>
        public void AddHeader(int pos, string header)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeaderString(handle, pos, header);
        }
        
        public void AddHeader(string header)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeaderString(handle, int.MaxValue, header);
        }

        /// <summary>
        /// Takes the header name and value separately, with an optional parameter array, instead of
        /// a preformatted header line.
        /// </summary>
        public void AddHeader(int pos, string name, string value)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(handle, pos, name, value);
        }

        public void AddHeader(string name, string value)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(handle, int.MaxValue, name, value);
        }

        public void AddHeader(int pos, string name, string value, string[] param)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(handle, pos, name, value, param);
        }

        public void AddHeader(string name, string value, string[] param)
        {
            InteropHelper.WeltanoPKIMsgMimeAddHeader(handle, int.MaxValue, name, value, param);
        }

        public void SetBody(string body)
        {
            InteropHelper.WeltanoPKIMsgMimeSetBody(handle, body);
        }

        public void SetBody(byte[] body, int offset, int length)
        {
            InteropHelper.WeltanoPKIMsgMimeSetBody(handle, body, offset, length);
        }

        public void SetBody(byte[] body)
        {
            SetBody(body, 0, body.Length);
        }

        public void SetBoundary(string boundary)
        {
            InteropHelper.WeltanoPKIMsgMimeSetBoundary(handle, boundary);
        }

        /// <summary>
        /// Attaches the other entity's native handle as a child; any status other than 1 throws
        /// with that status.
        /// </summary>
        public void AddSubEntity(Smime subMime)
        {
            int ret;
            ret = Interop.WeltanoPKIMsgMimeAddSubEntity(handle, subMime.handle);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgMimeAddSubEntity Fail");
            }
        }

        public byte[] Encode()
        {
            return InteropHelper.WeltanoPKIMsgMimeEncode(handle);
        }

        /// <summary>
        /// Asks the helper for a new signed entity, passing detached through. If wrapping the new
        /// handle throws, the handle is freed before the exception is rethrown, so it is not
        /// leaked.
        /// </summary>
        public Smime Sign(SignedData signedData, bool detached)
        {
            IntPtr hMime = InteropHelper.WeltanoPKIMsgMimeSign(handle, signedData.Handle, detached);
            try
            {
                return new Smime(hMime);
            }
            catch (Exception e)
            {
                Interop.WeltanoPKIMsgFreeMime(hMime);
                throw e;
            }
        }

        /// <summary>
        /// Same wrap-or-free pattern as Sign, with the enveloped-data handle supplying the
        /// encryption settings.
        /// </summary>
        public Smime Encrypt(EnvelopedData envelopedData)
        {
            IntPtr hMime = InteropHelper.WeltanoPKIMsgMimeEncrypt(handle, envelopedData.Handle);
            try
            {
                return new Smime(hMime);
            }
            catch (Exception e)
            {
                Interop.WeltanoPKIMsgFreeMime(hMime);
                throw e;
            }
        }

        /// <summary>
        /// Read from native code on each access, not cached.
        /// </summary>
        public int Type
        {
            get
            {
                return Interop.WeltanoPKIMsgMimeGetType(handle);
            }
        }

        public string[] GetHeaderString()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetHeaderString(handle);
        }

        public int GetHeaderCount()
        {
            return Interop.WeltanoPKIMsgMimeGetHeaderCount(handle);
        }

        /// <summary>
        /// Any status other than 1 throws with that status.
        /// </summary>
        public void DeleteHeader(int index)
        {
            int ret;

            ret = Interop.WeltanoPKIMsgMimeDeleteHeader(handle, index);
            if (1 != ret)
            {
                throw new PkiException(ret, "WeltanoPKIMsgMimeDeleteHeader Fail");
            }
        }

        /// <summary>
        /// Decodes the body as UTF-8. Use the charset overload for another encoding, or GetBodyData
        /// for the raw bytes.
        /// </summary>
        public String GetBody()
        {
            return GetBody("UTF-8");
        }

        public string GetBody(string charset)
        {
            return InteropHelper.WeltanoPKIMsgMimeGetBody(handle, charset);
        }

        public byte[] GetBodyData()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetBodyData(handle);
        }

        public string GetBoundary()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetBoundary(handle);
        }

        public Smime[] GetSubEntity()
        {
            return InteropHelper.WeltanoPKIMsgMimeGetSubEntity(handle);
        }

        public bool IsSign(out bool detached)
        {
            return InteropHelper.WeltanoPKIMsgMimeIsSign(handle, out detached);
        }

        /// <summary>
        /// A null cert is passed as a zero handle, and the helper's result handle is wrapped in a
        /// new SignedData. The parameterless overload below always passes zero.
        /// </summary>
        public SignedData Verify(Certificate cert, out bool detached, out byte[] tbs)
        {
            IntPtr result = InteropHelper.WeltanoPKIMsgMimeVerify(handle,
                cert == null ? IntPtr.Zero : cert.Handle, out detached, out tbs);
            return new SignedData(result);
        }

        public SignedData Verify(out bool detached, out byte[] tbs)
        {
            IntPtr result = InteropHelper.WeltanoPKIMsgMimeVerify(handle,
                IntPtr.Zero, out detached, out tbs);
            return new SignedData(result);
        }

        /// <summary>
        /// Checks against an existing SignedData and returns the helper's bytes instead of creating
        /// a new SignedData.
        /// </summary>
        public byte[] Verify(SignedData signedData, out bool detached)
        {
            return InteropHelper.WeltanoPKIMsgMimeVerifyBySignedDataHandle(handle,
                signedData.Handle, out detached);
        }

        public byte[] Verify(SignedData signedData)
        {
            bool detached;
            return Verify(signedData, out detached);
        }

        public bool IsEncrypt()
        {
            return InteropHelper.WeltanoPKIMsgMimeIsEncrypt(handle);
        }

        /// <summary>
        /// The local handle hides the field, so the entity is referred to as this.handle, and the
        /// local receives the enveloped-data handle. A null device or cert becomes a zero handle.
        /// If wrapping throws, the native enveloped data is freed and the exception rethrown, so
        /// bytes are returned only with envelopedData set.
        /// </summary>
        public byte[] Decrypt(Device device, Certificate cert, out EnvelopedData envelopedData)
        {
            byte [] res;
            IntPtr handle;
            res = InteropHelper.WeltanoPKIMsgMimeDecrypt(this.handle,
                device == null ? IntPtr.Zero : device.Handle,
                cert == null ? IntPtr.Zero : cert.Handle, out handle);
            try
            {
            	envelopedData = new EnvelopedData(handle);
            }
            catch(Exception e)
            {
                Interop.WeltanoPKIMsgFreeEnvelopedData(handle);
                throw e;
            }
            
            return res;
        }

        public byte[] Decrypt(Certificate cert, out EnvelopedData envelopedData)
        {
            return Decrypt(null, cert, out envelopedData);
        }

        public byte[] Decrypt(out EnvelopedData envelopedData)
        {
            return Decrypt(null, null, out envelopedData);
        }

        public byte[] Decrypt(Device device, out EnvelopedData envelopedData)
        {
            return Decrypt(device, null, out envelopedData);
        }
        /// <summary>
        /// Uses an existing EnvelopedData and returns only the decrypted bytes.
        /// </summary>
        public byte[] Decrypt(EnvelopedData envelopedData)
        {
            return InteropHelper.WeltanoPKIMsgMimeDecryptByEnvelopedDataHandle(handle,
                envelopedData.Handle);
        }

        /// <summary>
        /// The whole-array overloads of these quoted-printable helpers use offset 0 and buf.Length.
        /// </summary>
        public static byte[] QuotedPrintableEncode(byte[] buf,
            int offset, int len)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableEncode(buf, offset, len);
        }

        public static byte[] QuotedPrintableEncode(byte[] buf)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableEncode(buf, 0,
                buf.Length);
        }

        public static byte[] QuotedPrintableDecode(byte[] buf, int offset,
            int len)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableDecode(buf,
                offset, len);
        }

        public static byte[] QuotedPrintableDecode(byte[] buf)
        {
            return InteropHelper.WeltanoPKIMsgMimeQuotedPrintableDecode(buf, 0,
                buf.Length);
        }

        /// <summary>
        /// The string is turned into UTF-8 bytes before decoding, so it is expected to hold plain
        /// ASCII quoted-printable text.
        /// </summary>
        public static byte[] QuotedPrintableDecode(string str)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            return QuotedPrintableDecode(utf8.GetBytes(str));
        }

        /// <summary>
        /// Encodes len bytes from buf in charset, using one of the MimeHeaderExtsEncode constants.
        /// The native output is read as UTF-8, and the default UTF8Encoding replaces invalid
        /// sequences instead of throwing.
        /// </summary>
        public static string MimeHeaderExtsEncode(string charset, int encode,
            byte[] buf, int offset, int len)
        {
            byte[] buffer;
            UTF8Encoding utf8 = new UTF8Encoding();

            buffer = InteropHelper.WeltanoPKIMsgMimeHeaderExtsEncode(charset,
                encode, buf, offset, len);


            return utf8.GetString(buffer);
        }

        public static string MimeHeaderExtsEncode(string charset, int encode,
            byte[] buf)
        {
            return MimeHeaderExtsEncode(charset, encode, buf, 0, buf.Length);
        }

        /// <summary>
        /// Reverses the encoding: the string goes in as UTF-8 bytes and the decoded bytes come back
        /// raw, together with the charset and encode value the helper reports.
        /// </summary>
        public static byte[] MimeHeaderExtsDecode(String str,
            out String charset, out int encode)
        {
            byte[] buffer;
            UTF8Encoding utf8 = new UTF8Encoding();

            buffer = utf8.GetBytes(str);

            return InteropHelper.WeltanoPKIMsgMimeHeaderExtsDecode(buffer, 0,
                buffer.Length, out charset, out encode);
        }

        /// <summary>
        /// Returns the header at index split into name, value and parameter array, the same shape
        /// AddHeader accepts.
        /// </summary>
        public void GetHeader(int index, out string name, out string value,
            out string[] param)
        {
            InteropHelper.WeltanoPKIMsgMimeGetHeader(handle,
                index, out name, out value, out param);
        }

        public static string TrimHeaderComment(string header)
        {
            return InteropHelper.WeltanoPKIMsgMimeTrimHeaderComment(header);
        }

        /// <summary>
        /// The overloads without isBinary pass false, and each factory adopts the helper's handle
        /// through the internal constructor.
        /// </summary>
        public static Smime NewAttach(bool isBinary, string contentType,
            string charset, string fileName)
        {
            IntPtr mime = InteropHelper.WeltanoPKIMsgNewAttachMime(isBinary,
                contentType, charset, fileName);
            return new Smime(mime);
        }

        public static Smime NewAttach(string contentType, string charset,
            string fileName)
        {
            IntPtr mime = InteropHelper.WeltanoPKIMsgNewAttachMime(false,
                contentType, charset, fileName);
            return new Smime(mime);
        }

        /// <summary>
        /// The attachment's bytes come from content, starting at offset, for length bytes.
        /// </summary>
        public static Smime NewAttachByContent(bool isBinary,
            string contentType, string charset, string fileName,
            byte[] content, int offset, int length)
        {
            IntPtr mime = InteropHelper.WeltanoPKIMsgNewAttachMimeByContent(
                isBinary, contentType, charset, fileName, content, offset,
                length);
            return new Smime(mime);
        }

        public static Smime NewAttachByContent(string contentType, string charset,
            string fileName, byte[] content, int offset, int length)
        {
            IntPtr mime = InteropHelper.WeltanoPKIMsgNewAttachMimeByContent(
                false, contentType, charset, fileName, content, offset,
                length);
            return new Smime(mime);
        }

        /// <summary>
        /// Whole-array form; a null content throws as soon as content.Length is read.
        /// </summary>
        public static Smime NewAttachByContent(string contentType, string charset,
           string fileName, byte[] content)
        {
            IntPtr mime = InteropHelper.WeltanoPKIMsgNewAttachMimeByContent(
                false, contentType, charset, fileName, content, 0,
                content.Length);
            return new Smime(mime);
        }
    }
}
