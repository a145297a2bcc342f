/*
 * Wraps the native PKI entry points behind managed helpers. Strings go in as UTF-8 byte arrays,
 * and a slice at a non-zero offset is copied into a new array first. A native return of 1 means
 * success. Outputs that the native side allocates are copied into managed arrays or strings, then
 * released with WeltanoPKICryptoFreeMemory in a finally block. Depending on the method, failure
 * throws PkiException carrying the native code, or returns IntPtr.Zero, null or false. The CCM and
 * GCM parameter structs built here hold native buffers that only FreeCCMParam and FreeGCMParam
 * release.
 */
using System;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
    internal partial class InteropHelper
    {
        /// <summary>
        /// Builds the RC2-CBC parameter block and asks the native side to import the encrypted key
        /// under hKeypair and create a cipher. The IV is copied as exactly 8 bytes: a longer IV is
        /// cut to its first 8 bytes, and a shorter one makes Array.Copy throw before any native
        /// call. On a native failure, IntPtr.Zero is returned and the error code is discarded.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewRc2Cbc(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, int effkeybits, byte[] iv)
        {
            IntPtr hCipher;

            RC2CbcParam param;
            param.effectiveKeyBits = effkeybits;

            param.iv = new byte[8];
            Array.Copy(iv, param.iv, 8);

            //参数转换
            int iret = Interop.WeltanoPKICryptoImportKeyAndNewRc2Cbc(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out hCipher);
            if (iret != 1)
            {
                return IntPtr.Zero;
            }

            return hCipher;
        }

        /// <summary>
        /// With null certs the native picker gets no list and a count of 0. Otherwise it gets a
        /// native block of IntPtr.Size bytes per handle. For example, three handles on a 64-bit
        /// process need 24 bytes, with entries at offsets 0, 8 and 16.
        /// </summary>
        internal static IntPtr WeltanoPKIUISelectCert(IntPtr hParentWnd, string title, string msg, IntPtr[] certs)
        {
            if (certs == null)
            {
                return Interop.WeltanoPKIUISelectCert(hParentWnd, title, msg, IntPtr.Zero, 0);
            }

            int count = certs.Length;

            IntPtr cerArray;

            //申请内存
            int size = IntPtr.Size;
            cerArray = Interop.WeltanoPKICryptoAllocMemory(size * count);
            // If the allocation fails, this returns IntPtr.Zero, the same value a selection
            // failure would give, so callers cannot tell the two apart.
            if (cerArray == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            //写入指针

            for (int i = 0; i < count; i++)
            {
                Marshal.WriteIntPtr(cerArray, size * i, certs[i]);
            }

            // Only the temporary pointer block is freed afterwards. The certificate handles in
            // certs and the returned handle are not released by this method.
            IntPtr hCert = Interop.WeltanoPKIUISelectCert(hParentWnd, title, msg, cerArray, count);

            //释放

            Interop.WeltanoPKICryptoFreeMemory(cerArray);

            return hCert;
        }

        /// <summary>
        /// Installs certificates without an encryption key pair: type 0, a null key buffer and
        /// length 0 go to the separate "Only" native entry. The native status code is returned
        /// unchanged rather than thrown.
        /// </summary>
        internal static int WeltanoPKICryptoInstallCertificate(IntPtr hDevice, IntPtr encCert, IntPtr signCert)
        {
            return Interop.WeltanoPKICryptoInstallCertificateOnly(hDevice, 0, IntPtr.Zero, 0, encCert, signCert);
        }

        /// <summary>
        /// encKeyPair must not be null, because its Length is read to pass the buffer size. The
        /// native status is returned as is.
        /// </summary>
        internal static int WeltanoPKICryptoInstallCertificate(IntPtr hDevice, int type, byte[] encKeyPair, IntPtr encCert, IntPtr signCert)
        {
            return Interop.WeltanoPKICryptoInstallCertificate(hDevice, type, encKeyPair, encKeyPair.Length, encCert, signCert);
        }

        /// <summary>
        /// Both the output buffer and its length come from native code. The failure check comes
        /// before the try block, so nothing is freed when the call fails. After success the buffer
        /// is freed even if copying it throws.
        /// </summary>
        internal static byte[] WeltanoPKICryptoEncodeEncryptKeyPair(IntPtr hDevice, int type, int algo, IntPtr hPubKey, IntPtr hKeyPair)
        {
            IntPtr value;
            int length;

            int iret = Interop.WeltanoPKICryptoEncodeEncryptKeyPair(hDevice, type, algo, hPubKey, hKeyPair, out value, out length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICryptoEncodeEncryptKeyPair fail");
            }

            try
            {
                return GetByteArray(value, length);

            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(value);
            }


        }

        /// <summary>
        /// Same pattern as the key pair encoder: throw on any code other than 1, otherwise copy
        /// length bytes out and free the native buffer.
        /// </summary>
        internal static byte[] WeltanoPKICertGetCertHashAttribute(IntPtr hCert, int attrId, int algo)
        {
            IntPtr value;
            int length;

            int iret = Interop.WeltanoPKICertGetCertHashAttribute(hCert, attrId, algo, out value, out length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertGetCertHashAttribute fail");
            }

            try
            {
                return GetByteArray(value, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(value);
            }

        }

        /// <summary>
        /// Finds a key pair on a device by serial number and label. A null pwd goes to native as a
        /// null pointer, while any other string, including an empty one, goes as encoded bytes.
        /// Three return codes map to specific messages and every other non-1 code gets a generic
        /// one. All failures throw, so a returned handle always comes from a successful call.
        /// </summary>
        internal static IntPtr FindKeyPair(int deviceType, string sn, int flag, string pwd, int keypairType, string label)
        {
            int iret;

            //编码
            byte[] utf8Serial = Utf8Encode(sn);
            byte[] utf8Label = Utf8Encode(label);

            IntPtr hkeyPair;
            if (pwd != null)
            {
                byte[] utf8Pwd = Utf8Encode(pwd);
                iret = Interop.WeltanoPKICryptoFindKeypairEx(deviceType, utf8Serial, flag, utf8Pwd, keypairType, utf8Label, out hkeyPair);
            }
            else
            {
                iret = Interop.WeltanoPKICryptoFindKeypairEx(deviceType, utf8Serial, flag, IntPtr.Zero, keypairType, utf8Label, out hkeyPair);
            }

            // The checks run in a fixed order, but each tests one exact value, so the order does
            // not change the result. For example, a native return of -8 reaches the third check
            // and throws with the password message.
            if (iret == -25)
            {
                throw new PkiException(iret, "no such device");
            }

            if (iret == -26)
            {
                throw new PkiException(iret, "no such keypair");
            }

            if (iret == -8)
            {
                throw new PkiException(iret, "no pwd or bad pwd");
            }

            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICryptoFindKeypairEx fail");
            }

            return hkeyPair;
        }

        /// <summary>
        /// The native result is passed straight back, so callers must interpret the code
        /// themselves.
        /// </summary>
        internal static int WeltanoPKICertMatch(IntPtr hCert, string expr)
        {
            byte[] utf8Expr = Utf8Encode(expr);

            return Interop.WeltanoPKICertMatch(hCert, utf8Expr);
        }

        /// <summary>
        /// A null expr is sent as a null pointer rather than as an encoded string. Any native
        /// failure gives IntPtr.Zero instead of an exception.
        /// </summary>
        internal static IntPtr WeltanoPKISelectCert(string type, string expr)
        {
            byte[] utf8Type = Utf8Encode(type);
            int iret;
            IntPtr value;
            if (expr == null)
            {
                iret = Interop.WeltanoPKISelectCert(utf8Type, IntPtr.Zero, out value);
            }
            else
            {
                byte[] utf8Expr = Utf8Encode(expr);
                iret = Interop.WeltanoPKISelectCert(utf8Type, utf8Expr, out value);
            }

            if (iret != 1)
            {
                return IntPtr.Zero;
            }

            return value;
        }

        /// <summary>
        /// attrValue must not be null, because its Length supplies the size sent to native code.
        /// </summary>
        internal static void WeltanoPKICertReqAddAttribute(IntPtr hCertReq, string attrType, byte[] attrValue)
        {
            byte[] utf8Type = Utf8Encode(attrType);

            int iret = Interop.WeltanoPKICertReqAddAttribute(hCertReq, utf8Type, attrValue, attrValue.Length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertReqAddAttribute fail");
            }
        }

        /// <summary>
        /// Two native allocations come back: a UTF-8 type string and a value buffer. Both are freed
        /// in the finally block even if decoding either one throws. The out parameters are only
        /// assigned once the native call has succeeded.
        /// </summary>
        internal static void WeltanoPKICertReqGetAttribute(IntPtr hCertReq, int index, out string attrType, out byte[] attrValue)
        {
            int iret;

            IntPtr utf8Type;
            IntPtr value;
            int length;

            iret = Interop.WeltanoPKICertReqGetAttribute(hCertReq, index, out utf8Type, out value, out length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertReqGetAttribute fail");
            }

            try
            {
                attrType = GetUtf8String(utf8Type);
                attrValue = GetByteArray(value, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Type);
                Interop.WeltanoPKICryptoFreeMemory(value);
            }
        }

        /// <summary>
        /// Returns true only on native code 1. On failure, the retry count written by native code
        /// is kept only when the code is -5. Any other failure code replaces it with -100.
        /// </summary>
        internal static bool WeltanoPKICertVerifyUserPIN(IntPtr hCert, string pwd, out int retryNumber)
        {
            int iret;
            byte[] utf8Pwd = Utf8Encode(pwd);
            iret = Interop.WeltanoPKICertVerifyUserPIN(hCert, utf8Pwd, out retryNumber);
            if (iret != 1)
            {
                if (iret != -5)
                {
                    retryNumber = -100;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// At offset 0 the caller's array is passed as is, with length bytes taken from its start.
        /// Otherwise the range is copied first. For example, offset 4 and length 10 copy
        /// data[4..13] into a new 10-byte array.
        /// </summary>
        internal static IntPtr WeltanoPKICertLoadP7c(byte[] data, int offset, int length)
        {
            if (offset == 0)
            {
                return Interop.WeltanoPKICertLoadP7c(data, length);
            }
            else
            {
                byte[] tempData = new byte[length];
                Array.Copy(data, offset, tempData, 0, length);
                return Interop.WeltanoPKICertLoadP7c(tempData, length);
            }
        }

        /// <summary>
        /// Adds a signed attribute to the signer at index. The type string is UTF-8 encoded and the
        /// value is sent with its full length. Any failure throws.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataAddSignedAttribute(IntPtr hSignedData, int index, string attrType, byte[] attrValue)
        {
            int iret;

            byte[] utf8Type = Utf8Encode(attrType);

            iret = Interop.WeltanoPKIMsgSignedDataAddSignedAttribute(hSignedData, index, utf8Type, attrValue, attrValue.Length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIMsgSignedDataAddSignedAttribute fail");
            }
        }

        /// <summary>
        /// Same as the signed-attribute adder, but it targets the unsigned attribute set of the
        /// signer at index.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataAddUnsignedAttribute(IntPtr hSignedData, int index, string attrType, byte[] attrValue)
        {
            int iret;

            byte[] utf8Type = Utf8Encode(attrType);

            iret = Interop.WeltanoPKIMsgSignedDataAddUnsignedAttribute(hSignedData, index, utf8Type, attrValue, attrValue.Length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIMsgSignedDataAddUnsignedAttribute fail");
            }
        }

        /// <summary>
        /// Encodes the signed data into a native buffer, copies it into a managed array and always
        /// frees the native buffer after a successful call.
        /// </summary>
        internal static byte[] WeltanoPKIMsgSignedDataEncode(IntPtr hSignedData)
        {
            int iret;
            IntPtr value;
            int length;


            iret = Interop.WeltanoPKIMsgSignedDataEncode(hSignedData, out value, out length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIMsgSignedDataEncode fail");
            }

            try
            {
                return GetByteArray(value, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(value);
            }
        }

        /// <summary>
        /// A native failure returns null rather than throwing. On success the native side returns
        /// an array of count certificate handles. Only that pointer array is freed here, in the
        /// outer finally, so the caller becomes responsible for each returned handle.
        /// </summary>
        internal static IntPtr[] WeltanoPKIMsgSignedDataGetCertificates(IntPtr hSignedData)
        {
            IntPtr value;
            int count;

            int iret = Interop.WeltanoPKIMsgSignedDataGetCertificates(hSignedData, out value, out count);
            if (iret != 1)
            {
                return null;
            }

            try
            {

                IntPtr[] certs;

                int offset;

                try
                {
                    //存储证书指针数组
                    certs = new IntPtr[count];

                    for (int i = 0; i < count; i++)
                    {
                        // Each entry is one pointer wide. For example, on a 64-bit process entry 2
                        // is read at offset 16.
                        offset = i * Marshal.SizeOf(typeof(IntPtr));
                        certs[i] = Marshal.ReadIntPtr(value, offset);
                    }

                    return certs;
                }
                catch (Exception)
                {
                    //释放所有证书
                    for (int i = 0; i < count; i++)
                    {
                        offset = i * Marshal.SizeOf(typeof(IntPtr));
                        IntPtr certValue = Marshal.ReadIntPtr(value, offset);
                        Interop.WeltanoPKICertFreeCert(certValue);
                    }
                    throw;
                }



            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(value);
            }

        }

        /// <summary>
        /// index picks the signer and attrIndex picks the attribute within it. The type string and
        /// the value buffer are both native allocations and are freed whatever the decoding
        /// outcome.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataGetSignedAttribute(IntPtr hSignedData, int index, int attrIndex, out string attrType, out byte[] attrValue)
        {
            int iret;

            IntPtr utf8Type;
            IntPtr value;
            int length;

            iret = Interop.WeltanoPKIMsgSignedDataGetSignedAttribute(hSignedData, index, attrIndex, out utf8Type, out value, out length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIMsgSignedDataGetSignedAttribute fail");
            }

            try
            {
                attrType = GetUtf8String(utf8Type);
                attrValue = GetByteArray(value, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Type);
                Interop.WeltanoPKICryptoFreeMemory(value);
            }
        }

        /// <summary>
        /// Unsigned counterpart of the signed attribute getter. Its ownership and cleanup follow
        /// the same rules.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataGetUnsignedAttribute(IntPtr hSignedData, int index, int attrIndex, out string attrType, out byte[] attrValue)
        {
            int iret;

            IntPtr utf8Type;
            IntPtr value;
            int length;

            iret = Interop.WeltanoPKIMsgSignedDataGetUnsignedAttribute(hSignedData, index, attrIndex, out utf8Type, out value, out length);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIMsgSignedDataGetUnsignedAttribute fail");
            }

            try
            {
                attrType = GetUtf8String(utf8Type);
                attrValue = GetByteArray(value, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Type);
                Interop.WeltanoPKICryptoFreeMemory(value);
            }
        }

        /// <summary>
        /// A null msg is sent as a null pointer. Any result other than 1 becomes false, and the
        /// native code is not exposed.
        /// </summary>
        internal static bool WeltanoPKICryptoReVerifyUserPwd(IntPtr hCert, string msg)
        {
            int iret;
            if (msg == null)
            {
                iret = Interop.WeltanoPKICryptoReVerifyUserPwd(hCert, IntPtr.Zero);
            }
            else
            {
                byte[] utf8Msg = Utf8Encode(msg);
                iret = Interop.WeltanoPKICryptoReVerifyUserPwd(hCert, utf8Msg);
            }

            return iret == 1;
        }

        /// <summary>
        /// The key buffer is allocated here with keyLen bytes and filled by the device. The failure
        /// path frees it explicitly, because the try/finally only begins after the native call
        /// succeeds.
        /// </summary>
        internal static byte[] WeltanoPKICryptoGenerateKey(IntPtr hDevice, int algo, int keyLen)
        {
            int iret;
            IntPtr key = Interop.WeltanoPKICryptoAllocMemory(keyLen);
            if (key == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }

            //生成密钥
            iret = Interop.WeltanoPKICryptoGenerateKey(hDevice, algo, keyLen, key);
            if (iret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(key);
                throw new PkiException(iret, "WeltanoPKICryptoGenerateKey fail");
            }

            try
            {
                //转换为数组返回
                return GetByteArray(key, keyLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(key);
            }
        }

        /// <summary>
        /// The nonce goes into a fixed 256-byte managed array, with nonceLen recording how many
        /// bytes are valid. A nonce longer than 256 bytes makes Array.Copy throw. Additional data,
        /// when present, is copied into native memory that FreeCCMParam must later release.
        /// </summary>
        internal static CcmParam ToCcmParam(int tLen, byte[] nonce, byte[] aData, long p)
        {
            CcmParam param;

            param = new CcmParam();
            param.tLen = tLen;

            param.nonceLen = nonce.Length;
            param.nonce = new byte[256];
            Array.Copy(nonce, param.nonce, nonce.Length);


            // Null aData gives a null pointer with length 0, and no native allocation takes place.
            if (aData == null)
            {
                param.adata = IntPtr.Zero;
                param.adataLen = 0;
            }
            else
            {
                param.adataLen = aData.Length;
                param.adata = Interop.WeltanoPKICryptoAllocMemory(param.adataLen);
                // Nothing else has been allocated natively at this point, so throwing here leaks
                // nothing.
                if (param.adata == IntPtr.Zero)
                {
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
                }

                Marshal.Copy(aData, 0, param.adata, aData.Length);
            }


            param.p = p;

            param.reserve = IntPtr.Zero;

            return param;
        }

        /// <summary>
        /// Both the IV and the optional AAD are copied into separate native buffers. Both must be
        /// released through FreeGCMParam once the struct is no longer needed.
        /// </summary>
        internal static GcmParam ToGcmParam(int tLen, byte[] iv, byte[] aad)
        {
            GcmParam param;

            param = new GcmParam();
            param.tLen = tLen;

            param.ivLen = iv.Length;
            param.iv = Interop.WeltanoPKICryptoAllocMemory(param.ivLen);
            if (param.iv == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }

            Marshal.Copy(iv, 0, param.iv, iv.Length);

            if (aad == null)
            {
                param.aad = IntPtr.Zero;
                param.aadLen = 0;
            }
            else
            {
                param.aadLen = aad.Length;
                param.aad = Interop.WeltanoPKICryptoAllocMemory(aad.Length);
                // If the AAD allocation fails, the IV buffer allocated just above is freed before
                // throwing, so a failed build leaves no native memory behind.
                if (param.aad == IntPtr.Zero)
                {
                    Interop.WeltanoPKICryptoFreeMemory(param.iv);
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
                }
                Marshal.Copy(aad, 0, param.aad, aad.Length);
            }

            return param;
        }

        internal static ZUCParam ToZUCParam(int count, int bearer, int direction, int unusedBits)
        {
           return new ZUCParam() { count = count, bearer = bearer, direction = direction, unusedBits = unusedBits };
        }

        /// <summary>
        /// With no device, the Get variant is called without a device handle. Otherwise the New
        /// variant runs on device.Handle. param is passed by reference to this method's copy of the
        /// struct, so native changes to it do not reach the caller.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoNewCipherZUC(Device device, bool enc, int algo, byte[] key, ZUCParam param)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherZUC(enc ? 1 : 0, algo, key, key.Length, ref param);
            }
            return Interop.WeltanoPKICryptoNewCipherZUC(device.Handle, enc ? 1 : 0, algo, key, key.Length, ref param);
        }

        /// <summary>
        /// Same device-or-not dispatch as the ZUC helper. The GCM struct's native IV and AAD
        /// buffers stay owned by the caller's struct.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoNewCipherGCM(Device device, bool enc, int algo, byte[] key, GcmParam param)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherGCM(enc ? 1 : 0, algo, key, key.Length, ref param);
            }
            return Interop.WeltanoPKICryptoNewCipherGCM(device.Handle, enc ? 1 : 0, algo, key, key.Length, ref param);
        }

        /// <summary>
        /// Same dispatch for CCM. The struct's adata pointer must stay valid until this call
        /// returns.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoNewCipherCCM(Device device, bool enc, int algo, byte[] key, CcmParam param)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherCCM(enc ? 1 : 0, algo, key, key.Length, ref param);
            }
            return Interop.WeltanoPKICryptoNewCipherCCM(device.Handle, enc ? 1 : 0, algo, key, key.Length, ref param);
        }

        /// <summary>
        /// Imports the encrypted key under hKeypair and creates a CCM cipher in one native call.
        /// Failure gives IntPtr.Zero with no error code.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherCcmMode(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, CcmParam param)
        {
            IntPtr hCipher;

            //参数转换
            int iret = Interop.WeltanoPKICryptoImportKeyAndNewCipherCcmMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out hCipher);
            if (iret != 1)
            {
                return IntPtr.Zero;
            }

            return hCipher;
        }

        /// <summary>
        /// GCM counterpart of the CCM import helper, with the same null-on-failure result.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherGcmMode(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, GcmParam param)
        {
            IntPtr hCipher;

            //参数转换
            int iret = Interop.WeltanoPKICryptoImportKeyAndNewCipherGcmMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out hCipher);
            if (iret != 1)
            {
                return IntPtr.Zero;
            }

            return hCipher;
        }

        /// <summary>
        /// ZUC counterpart. ZUCParam holds only integers, so it needs no freeing afterwards.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherZUC(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, ZUCParam param)
        {
            IntPtr hCipher;

            //参数转换
            int iret = Interop.WeltanoPKICryptoImportKeyAndNewCipherZUC(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out hCipher);
            if (iret != 1)
            {
                return IntPtr.Zero;

            }

            return hCipher;
        }

        /// <summary>
        /// Only adata is native memory, because the nonce is a managed array. The struct arrives as
        /// a copy, so the caller's fields are not zeroed, and calling this twice on the same value
        /// would pass the same pointer twice.
        /// </summary>
        internal static void FreeCCMParam(CcmParam param)
        {
            if (param.adata != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.adata);
            }
        }

        /// <summary>
        /// Releases the IV and the AAD separately. Each is skipped if it is a null pointer, as the
        /// AAD is when none was supplied.
        /// </summary>
        internal static void FreeGCMParam(GcmParam param)
        {
            if (param.iv != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.iv);
            }

            if (param.aad != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.aad);
            }
        }

        /// <summary>
        /// Uses two passes. The first call passes no output buffer and only reports the needed size
        /// in outLen. The second call fills a buffer of that size and overwrites outLen with the
        /// bytes actually produced. A non-zero offset first copies len bytes into a new array.
        /// </summary>
        internal static byte[] WeltanoPKICryptoCipher(IntPtr hCipher, byte[] inData, int offset, int len)
        {
            IntPtr outData;
            long outLen;
            int iret;

            if (offset != 0)
            {
                byte[] temp = new byte[len];
                Array.Copy(inData, offset, temp, 0, len);
                inData = temp;
            }

            iret = Interop.WeltanoPKICryptoCipher(hCipher, inData, len, IntPtr.Zero, 0, out outLen);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICryptoCipher Fail");
            }

            // Allocation and copying take an int, so sizes above 2147483647 are rejected. For
            // example, a reported outLen of 0x80000000 throws here before anything is allocated.
            if (outLen > 0x7fffffff)
            {
                throw new PkiException(0, "length too big");
            }

            outData = Interop.WeltanoPKICryptoAllocMemory((int)outLen);
            if (outData == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }

            // If this second call fails, the buffer is freed explicitly, because the try/finally
            // below has not started yet.
            iret = Interop.WeltanoPKICryptoCipher(hCipher, inData, len, outData, outLen, out outLen);
            if (iret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(outData);
                throw new PkiException(iret, "WeltanoPKICryptoCipher Fail");
            }

            try
            {
                byte[] result = GetByteArray(outData, (int)outLen);

                return result;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        /// <summary>
        /// Sends the parameter string to the verifier as UTF-8 and throws on any non-1 result.
        /// </summary>
        internal static void WeltanoPKICertVerifySetParam(IntPtr hCertVerify, string param)
        {
            byte[] utf8Param = Utf8Encode(param);

            int iret = Interop.WeltanoPKICertVerifySetParam(hCertVerify, utf8Param);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertVerifySetParam fail");
            }
        }

        /// <summary>
        /// The time string is passed through as UTF-8. Its expected format is decided on the native
        /// side.
        /// </summary>
        internal static void WeltanoPKICertVerifySetVerifyTime(IntPtr hCertVerify, string verifyTime)
        {
            byte[] utf8VerifyTime = Utf8Encode(verifyTime);

            int iret = Interop.WeltanoPKICertVerifySetVerifyTime(hCertVerify, utf8VerifyTime);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertVerifySetVerifyTime fail");
            }
        }

        /// <summary>
        /// Registers one extension OID as UTF-8 text for the verifier. Any failure throws.
        /// </summary>
        internal static void WeltanoPKICertVerifyAddIgnoreExtension(IntPtr hCertVerify, string oid)
        {
            byte[] utf8Oid = Utf8Encode(oid);

            int iret = Interop.WeltanoPKICertVerifyAddIgnoreExtension(hCertVerify, utf8Oid);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertVerifyAddIgnoreExtension fail");
            }
        }

        /// <summary>
        /// A zero offset passes the caller's array with len. Otherwise len bytes from offset are
        /// copied into a new array first.
        /// </summary>
        internal static void WeltanoPKICertVerifyAddCRL(IntPtr hCertVerify, byte[] crl, int offset, int len)
        {

            int iret;

            if (offset == 0)
            {
                iret = Interop.WeltanoPKICertVerifyAddCRL(hCertVerify, crl, len);
            }
            else
            {
                byte[] temp = new byte[len];
                Array.Copy(crl, offset, temp, 0, len);
                iret = Interop.WeltanoPKICertVerifyAddCRL(hCertVerify, temp, len);
            }


            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertVerifyAddCRL Fail");
            }
        }

        /// <summary>
        /// A null cert is sent as a null handle. The OCSP response is passed whole or as a copied
        /// slice, following the same offset rule as AddCRL.
        /// </summary>
        internal static void WeltanoPKICertVerifyAddOCSP(IntPtr hCertVerify, Certificate cert, byte[] ocsp, int offset, int len)
        {
            int iret;

            IntPtr certHandle;

            if (cert == null)
            {
                certHandle = IntPtr.Zero;
            }
            else
            {
                certHandle = cert.Handle;
            }

            if (offset == 0)
            {
                iret = Interop.WeltanoPKICertVerifyAddOCSP(hCertVerify, certHandle, ocsp, len);
            }
            else
            {
                byte[] temp = new byte[len];
                Array.Copy(ocsp, offset, temp, 0, len);
                iret = Interop.WeltanoPKICertVerifyAddOCSP(hCertVerify, certHandle, temp, len);
            }


            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKICertVerifyAddOCSP Fail");
            }
        }

        /// <summary>
        /// Returns null when the native call fails. Otherwise it returns the native handles of the
        /// certificate path, read one pointer width apart.
        /// </summary>
        internal static IntPtr[] WeltanoPKICertVerifyGetCertPath(IntPtr hCertVerify)
        {
            IntPtr value;
            int count;

            int iret = Interop.WeltanoPKICertVerifyGetCertPath(hCertVerify, out value, out count);
            if (iret != 1)
            {
                return null;
            }

            try
            {

                IntPtr[] certs;

                int offset;

                // Same ownership rule as WeltanoPKIMsgSignedDataGetCertificates: on success the
                // caller owns each path certificate handle, and on failure all of them are freed
                // before rethrowing.
                try
                {
                    //存储证书指针数组
                    certs = new IntPtr[count];

                    for (int i = 0; i < count; i++)
                    {
                        offset = i * Marshal.SizeOf(typeof(IntPtr));
                        certs[i] = Marshal.ReadIntPtr(value, offset);
                    }

                    return certs;
                }
                catch (Exception)
                {
                    //释放所有证书
                    for (int i = 0; i < count; i++)
                    {
                        offset = i * Marshal.SizeOf(typeof(IntPtr));
                        IntPtr certValue = Marshal.ReadIntPtr(value, offset);
                        Interop.WeltanoPKICertFreeCert(certValue);
                    }
                    throw;
                }


            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(value);
            }

        }

        /// <summary>
        /// Policies come back as a native array of count UTF-8 string pointers. Decoding runs
        /// inside try and FreePolicySet in finally, so the native strings are released even if
        /// decoding throws.
        /// </summary>
        internal static string[] WeltanoPKICertVerifyGetAuthPolicySet(IntPtr hCertVerify)
        {
            IntPtr value;
            int count;

            int iret = Interop.WeltanoPKICertVerifyGetAuthPolicySet(hCertVerify, out value, out count);
            if (iret != 1)
            {
                return null;
            }

            try
            {
                return GetPolicySet(value, count);
            }
            finally
            {
                FreePolicySet(value, count);
            }
        }


        /// <summary>
        /// Reads pointer i at offset i times the pointer size and decodes each entry as a UTF-8
        /// string. A count of 0 gives an empty array.
        /// </summary>
        static string[] GetPolicySet(IntPtr policySet, int count)
        {
            string[] policys = new string[count];

            int offset;

            IntPtr value;

            //遍历并且填入数组
            for (int i = 0; i < count; i++)
            {
                offset = i * Marshal.SizeOf(typeof(IntPtr));
                value = Marshal.ReadIntPtr(policySet, offset);
                policys[i] = GetUtf8String(value);
            }
            return policys;
        }


        /// <summary>
        /// Frees each string before freeing the pointer array that holds them. Each string pointer
        /// must be read while the array is still allocated.
        /// </summary>
        static void FreePolicySet(IntPtr policySet, int count)
        {
            int offset;

            IntPtr value;

            //遍历释放字符串
            for (int i = 0; i < count; i++)
            {
                offset = i * Marshal.SizeOf(typeof(IntPtr));
                value = Marshal.ReadIntPtr(policySet, offset);

                Interop.WeltanoPKICryptoFreeMemory(value);
            }
            //释放整个数组
            Interop.WeltanoPKICryptoFreeMemory(policySet);
        }

        /// <summary>
        /// User-policy counterpart of the authority policy getter, with the same null-on-failure
        /// result and the same cleanup.
        /// </summary>
        internal static string[] WeltanoPKICertVerifyGetUserPolicySet(IntPtr hCertVerify)
        {
            IntPtr value;
            int count;

            int iret = Interop.WeltanoPKICertVerifyGetUserPolicySet(hCertVerify, out value, out count);
            if (iret != 1)
            {
                return null;
            }

            try
            {
                return GetPolicySet(value, count);
            }
            finally
            {
                FreePolicySet(value, count);
            }
        }

        /// <summary>
        /// Asks native code for the DER encoding length found in the given range, copying the range
        /// first when offset is non-zero. For example, offset 2 and len 6 send buf[2..7].
        /// </summary>
        internal static int WeltanoPKIGetDerEncodeLength(byte[] buf, int offset, int len)
        {
            int iret;

            int encodeLen;
            if (offset == 0)
            {
                iret = Interop.WeltanoPKIGetDerEncodeLength(buf, len, out encodeLen);
                if (iret != 1)
                {
                    throw new PkiException(iret, "WeltanoPKIGetDerEncodeLength Fail");
                }
            }
            else
            {
                byte[] temp = new byte[len];
                Array.Copy(buf, offset, temp, 0, len);
                iret = Interop.WeltanoPKIGetDerEncodeLength(temp, len, out encodeLen);
                if (iret != 1)
                {
                    throw new PkiException(iret, "WeltanoPKIGetDerEncodeLength Fail");
                }


            }

            return encodeLen;

        }

        /// <summary>
        /// Each item is converted to a native buffer, and its length comes from ToLengthArray. The
        /// finally block frees every converted buffer and the encoded output, whether encoding
        /// succeeds or throws.
        /// </summary>
        internal static byte[] WeltanoPKIEncodeSetOf(byte[][] items)
        {
            int iret;
            IntPtr encodedSetOf = IntPtr.Zero;
            int encodedSetOfLen;

            //参数转换
            int itemCount = items.Length;
            IntPtr[] itemsArray = ToIntPtrArray(items);

            try
            {
                iret = Interop.WeltanoPKIEncodeSetOf(itemsArray, ToLengthArray(items), itemCount, out encodedSetOf, out encodedSetOfLen);
                if (iret != 1)
                {
                    // On failure the output pointer is reset to zero, so the finally block does
                    // not free whatever the native call left in it.
                    encodedSetOf = IntPtr.Zero;
                    throw new PkiException(iret, "WeltanoPKIEncodeSetOf Fail");
                }

                byte[] result = GetByteArray(encodedSetOf, encodedSetOfLen);
                return result;
            }
            finally
            {
                for (int i = 0; i < itemCount; i++)
                {
                    Interop.WeltanoPKICryptoFreeMemory(itemsArray[i]);
                }

                Interop.WeltanoPKICryptoFreeMemory(encodedSetOf);
            }

        }

        /// <summary>
        /// Only the first count entries are encoded, but the finally block frees every converted
        /// buffer, including those beyond count.
        /// </summary>
        internal static byte[] WeltanoPKIEncodeSetOf(byte[][] items, int[] itemsLen, int count)
        {
            int iret;
            IntPtr encodedSetOf = IntPtr.Zero;
            int encodedSetOfLen;

            //参数转换
            int itemCount = count;
            // The lengths come straight from itemsLen, and native code is told count items. The
            // cleanup below walks itemsArray.Length instead.
            IntPtr[] itemsArray = ToIntPtrArray(items);


            try
            {
                iret = Interop.WeltanoPKIEncodeSetOf(itemsArray, itemsLen, itemCount, out encodedSetOf, out encodedSetOfLen);
                if (iret != 1)
                {
                    encodedSetOf = IntPtr.Zero;
                    throw new PkiException(iret, "WeltanoPKIEncodeSetOf Fail");
                }

                byte[] result = GetByteArray(encodedSetOf, encodedSetOfLen);
                return result;
            }
            finally
            {
                for (int i = 0; i < itemsArray.Length; i++)
                {
                    Interop.WeltanoPKICryptoFreeMemory(itemsArray[i]);
                }

                Interop.WeltanoPKICryptoFreeMemory(encodedSetOf);
            }

        }

        /// <summary>
        /// Encodes an empty set by passing null item and length arrays with a count of 0. The
        /// encoded bytes are copied out and the native buffer is freed.
        /// </summary>
        internal static byte[] WeltanoPKIEncodeSetOf()
        {
            int iret;
            IntPtr encodedSetOf;
            int encodedSetOfLen;

            iret = Interop.WeltanoPKIEncodeSetOf(IntPtr.Zero, IntPtr.Zero, 0, out encodedSetOf, out encodedSetOfLen);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIEncodeSetOf Fail");
            }

            try
            {
                byte[] result = GetByteArray(encodedSetOf, encodedSetOfLen);
                return result;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(encodedSetOf);
            }
        }

        /// <summary>
        /// The third native argument is always IntPtr.Zero. kek and cek go in with their full
        /// lengths, and the wrapped result is copied out and freed.
        /// </summary>
        internal static byte[] WeltanoPKIKeyWrap(int algo, bool isHmacKey, byte[] kek, byte[] cek)
        {
            int iret;
            IntPtr keywrap;
            int keywrapLen;

            iret = Interop.WeltanoPKIKeyWrap(algo, isHmacKey ? 1 : 0, IntPtr.Zero, kek, kek.Length, cek, cek.Length, out keywrap, out keywrapLen);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIKeyWrap Fail");
            }

            try
            {
                byte[] result = GetByteArray(keywrap, keywrapLen);
                return result;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(keywrap);
            }
        }

        /// <summary>
        /// effBits is passed by reference to a local copy, so any value native code writes back is
        /// not returned to the caller.
        /// </summary>
        internal static byte[] WeltanoPKIKeyWrapRC2(int algo, bool isHmacKey, int effBits, byte[] kek, byte[] cek)
        {
            int iret;
            IntPtr keywrap;
            int keywrapLen;

            iret = Interop.WeltanoPKIKeyWrapRC2(algo, isHmacKey ? 1 : 0, ref effBits, kek, kek.Length, cek, cek.Length, out keywrap, out keywrapLen);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIKeyWrap Fail");
            }

            try
            {
                byte[] result = GetByteArray(keywrap, keywrapLen);
                return result;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(keywrap);
            }
        }

        /// <summary>
        /// Reverses the key wrap. The recovered key comes from a native buffer that is copied into
        /// a managed array and then freed.
        /// </summary>
        internal static byte[] WeltanoPKIKeyUnwrap(int algo, bool isHmacKey, byte[] kek, byte[] keywrap)
        {
            int iret;
            IntPtr cek;
            int cekLen;

            iret = Interop.WeltanoPKIKeyUnwrap(algo, isHmacKey ? 1 : 0, IntPtr.Zero, kek, kek.Length, keywrap, keywrap.Length, out cek, out cekLen);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIKeyUnwrap Fail");
            }

            try
            {
                byte[] result = GetByteArray(cek, cekLen);
                return result;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(cek);
            }
        }

        /// <summary>
        /// RC2 counterpart of the unwrap helper. effBits is again a local copy passed by reference.
        /// </summary>
        internal static byte[] WeltanoPKIKeyUnwrapRC2(int algo, bool isHmacKey, int effBits, byte[] kek, byte[] keywrap)
        {
            int iret;
            IntPtr cek;
            int cekLen;

            iret = Interop.WeltanoPKIKeyUnwrapRC2(algo, isHmacKey ? 1 : 0, ref effBits, kek, kek.Length, keywrap, keywrap.Length, out cek, out cekLen);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIKeyUnwrap Fail");
            }

            try
            {
                byte[] result = GetByteArray(cek, cekLen);
                return result;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(cek);
            }
        }

        /// <summary>
        /// A zero offset passes the caller's array. Otherwise a new array with len bytes from
        /// offset is sent. Either path throws on a non-1 result.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataAddCRL(IntPtr hSignedData, byte[] crl, int offset, int len)
        {
            int iret;
            if (offset == 0)
            {
                iret = Interop.WeltanoPKIMsgSignedDataAddCRL(hSignedData, crl, len);
                if (iret != 1)
                {
                    throw new PkiException(iret, "WeltanoPKIMsgSignedDataAddCRL Fail");
                }
            }
            else
            {
                byte[] temp = new byte[len];
                Array.Copy(crl, offset, temp, 0, len);
                iret = Interop.WeltanoPKIMsgSignedDataAddCRL(hSignedData, temp, len);
                if (iret != 1)
                {
                    throw new PkiException(iret, "WeltanoPKIMsgSignedDataAddCRL Fail");
                }
            }
        }

        /// <summary>
        /// Native code returns two parallel arrays: crls holds count buffer pointers, and lens
        /// holds count 32-bit lengths. A successful call that returns a null crls yields null
        /// rather than an empty array.
        /// </summary>
        internal static byte[][] WeltanoPKIMsgSignedDataGetCRLs(IntPtr hSignedData)
        {
            IntPtr crls = IntPtr.Zero;
            IntPtr lens = IntPtr.Zero;
            int count;

            int iret = Interop.WeltanoPKIMsgSignedDataGetCRLs(hSignedData, out crls, out lens, out count);
            if (iret != 1)
            {
                throw new PkiException(iret, "WeltanoPKIMsgSignedDataGetCRLs Fail");
            }

            int offset;
            IntPtr temp;
            int itemLen;
            byte[][] crlArray;

            try
            {
                if (crls == IntPtr.Zero)
                {
                    return null;
                }

                crlArray = new byte[count][];

                for (int i = 0; i < count; i++)
                {
                    // Lengths are 4-byte ints while pointers are pointer-sized. For example, with
                    // count 2 on a 64-bit process the lengths are at offsets 0 and 4 and the
                    // pointers at offsets 0 and 8.
                    offset = i * 4;
                    itemLen = Marshal.ReadInt32(lens, offset);

                    offset = i * Marshal.SizeOf(typeof(IntPtr));
                    temp = Marshal.ReadIntPtr(crls, offset);

                    crlArray[i] = new byte[itemLen];
                    Marshal.Copy(temp, crlArray[i], 0, itemLen);
                }

                return crlArray;
            }
            finally
            {
                // Cleanup frees each CRL buffer, then the pointer array, then the length array. It
                // also runs after the null-crls return and after any exception while copying.
                if (crls != IntPtr.Zero)
                {
                    for (int i = 0; i < count; i++)
                    {
                        offset = i * Marshal.SizeOf(typeof(IntPtr));
                        temp = Marshal.ReadIntPtr(crls, offset);

                        Interop.WeltanoPKICryptoFreeMemory(temp);
                    }
                    Interop.WeltanoPKICryptoFreeMemory(crls);
                }

                if (lens != IntPtr.Zero)
                {
                    Interop.WeltanoPKICryptoFreeMemory(lens);
                }
            }
        }
    }



}
