/*
 * Wraps native PKI calls for SM9 key generation and key recovery, cipher construction in several
 * modes, key agreement, the entity unique-id config, and DH/DSA keypair generation. Where secret
 * bytes come back, they sit in a native buffer. The bytes are copied into a managed array, and the
 * buffer is then zeroed byte by byte and released through ClearAndFree in a finally block, so a
 * failed copy still wipes it. A status of 1 means success. Other statuses either become a
 * PkiException carrying the code or, in the import-and-new-cipher and keypair builders, an
 * IntPtr.Zero return. The NewCipher methods return the native handle unchecked.
 */
namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;

    partial class InteropHelper
    {
        /// <summary>
        /// Produces a key of keyLen bytes from the master key handle and the identity bytes, plus a
        /// second array returned in encKey; id must be non-null because id.Length is read. The
        /// native call allocates one block of reslen bytes holding both outputs. The key is copied
        /// from its start, and encKey is read with the arguments keyLen and reslen - keyLen, e.g.
        /// 16 and 64 when reslen is 80. A status other than 1 throws before any buffer exists, so
        /// that path frees nothing.
        /// </summary>
        internal static byte[] weltano_sm9_generate_key(IntPtr masterKey,
            byte[] id,
            int hashAlgo,
            int keyLen,
            out byte[] encKey)
        {
            int ret;
            IntPtr pkey;
            int reslen;

            ret = Interop.weltano_sm9_generate_key(masterKey, id, id.Length, hashAlgo, keyLen, out pkey, out reslen);
            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_generate_key Fail");
            }
            try
            {
                byte[] key = GetByteArray(pkey, keyLen);
                encKey = GetByteArray(pkey, keyLen, reslen - keyLen);
                return key;
            }
            finally
            {
                // The whole reslen-byte block is zeroed, not only the key part, because all of it
                // held output derived from the master key.
                ClearAndFree(pkey, reslen);
            }
        }

        /// <summary>
        /// Writes zero over dataLen bytes at data, one Marshal.WriteByte call per byte. A dataLen
        /// of 0 or less writes nothing. It does no bounds checking, so callers must pass the size
        /// they allocated or received.
        /// </summary>
        static void Clear(IntPtr data, int dataLen)
        {
            for (int i = 0; i < dataLen; i++)
            {
                Marshal.WriteByte(data, i, 0);
            }
        }

        /// <summary>
        /// Zeroing comes first because the memory must not be touched once the native allocator has
        /// it back. Use this only on memory owned by the native library, since it frees through
        /// WeltanoPKICryptoFreeMemory.
        /// </summary>
        internal static void ClearAndFree(IntPtr data, int dataLen)
        {
            Clear(data, dataLen);
            Interop.WeltanoPKICryptoFreeMemory(data);
        }

        /// <summary>
        /// The output buffer is allocated here rather than by the native call, so the recovered key
        /// is always exactly keyLen bytes. c must be non-null because c.Length is passed. A failed
        /// allocation throws before the native call is made.
        /// </summary>
        internal static byte[] weltano_sm9_decrypt_key(IntPtr userKey, int hashAlgo, int keyLen, byte[] c)
        {
            IntPtr pkey = Interop.WeltanoPKICryptoAllocMemory(keyLen);
            if (pkey == IntPtr.Zero)
            {
                throw new PkiException(-3);
            }

            int ret = Interop.weltano_sm9_decrypt_key(userKey, hashAlgo, c, c.Length, keyLen, pkey);
            if (ret != 1)
            {
                // On a failed status the buffer is freed without zeroing, and the native status is
                // placed in the exception.
                Interop.WeltanoPKICryptoFreeMemory(pkey);
                throw new PkiException(ret, "weltano_sm9_decrypt_key Fail");
            }

            try
            {
                return GetByteArray(pkey, keyLen);
            }
            finally
            {
                // The finally block runs after the copy, so the native copy of the key is wiped
                // whether or not GetByteArray succeeds.
                ClearAndFree(pkey, keyLen);
            }
        }

        /// <summary>
        /// Imports enckey using the keypair handle and builds a cipher for encryption when enc is
        /// true, or for decryption otherwise; the third native argument is always IntPtr.Zero here.
        /// A status other than 1 is discarded and reported only as IntPtr.Zero, so callers must
        /// test the handle. The sibling methods below follow the same pattern and differ only in
        /// the native entry point and the mode parameter.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherOfbMode(IntPtr hKeypair,
            int pubkeyencalgo,
            byte[] enckey,
            bool enc,
            int algo,
            byte[] iv)
        {
            IntPtr handle;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherOfbMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, iv, out handle);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return handle;
        }

        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherBcMode(IntPtr hKeypair,
            int pubkeyencalgo,
            byte[] enckey,
            bool enc,
            int algo,
            byte[] iv)
        {
            IntPtr handle;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherBcMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, iv, out handle);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return handle;
        }

        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherOfbnlfMode(IntPtr hKeypair,
            int pubkeyencalgo,
            byte[] enckey,
            bool enc,
            int algo,
            byte[] iv)
        {
            IntPtr handle;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherOfbnlfMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, iv, out handle);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return handle;
        }

        /// <summary>
        /// The CFB, FF1 and FF3 variants pass their parameter object to native code by ref, where
        /// the others pass an IV array.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherCfbMode(IntPtr hKeypair,
            int pubkeyencalgo,
            byte[] enckey,
            bool enc,
            int algo,
            CfbParam param)
        {
            IntPtr handle;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherCfbMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out handle);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return handle;
        }

        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherFf1Mode(IntPtr hKeypair,
            int pubkeyencalgo,
            byte[] enckey,
            bool enc,
            int algo,
            FF1Param param)
        {
            IntPtr handle;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherFf1Mode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out handle);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return handle;
        }

        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherFf3Mode(IntPtr hKeypair,
            int pubkeyencalgo,
            byte[] enckey,
            bool enc,
            int algo,
            FF3Param param)
        {
            IntPtr handle;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherFf3Mode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref param, out handle);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return handle;
        }

        /// <summary>
        /// With no device, the Get entry point builds the cipher without a device handle; otherwise
        /// the New entry point binds it to device.Handle. The native result is returned as is, so a
        /// zero handle reaches the caller. The other NewCipher methods branch the same way, and key
        /// must be non-null in all of them.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoNewCipherCFB(Device device,
            bool enc,
            int algo,
            byte[] key,
            CfbParam param)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherCFB(enc ? 1 : 0, algo, key, key.Length, ref param);
            }
            else
            {
                return Interop.WeltanoPKICryptoNewCipherCFB(device.Handle, enc ? 1 : 0, algo, key, key.Length, ref param);
            }
        }

        internal static IntPtr WeltanoPKICryptoNewCipherFF1(Device device,
            bool enc,
            int algo,
            byte[] key,
            FF1Param param)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherFF1(enc ? 1 : 0, algo, key, key.Length,ref param);
            }
            else
            {
                return Interop.WeltanoPKICryptoNewCipherFF1(device.Handle, enc ? 1 : 0, algo, key, key.Length, ref param);
            }
        }

        internal static IntPtr WeltanoPKICryptoNewCipherFF3(Device device,
            bool enc,
            int algo,
            byte[] key,
            FF3Param param)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherFF3(enc ? 1 : 0, algo, key, key.Length, ref param);
            }
            else
            {
                return Interop.WeltanoPKICryptoNewCipherFF3(device.Handle, enc ? 1 : 0, algo, key, key.Length, ref param);
            }
        }

        internal static IntPtr WeltanoPKICryptoNewCipherOfb(Device device,
            bool enc,
            int algo,
            byte[] key,
            byte[] iv)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherOFB(enc ? 1 : 0, algo, key, key.Length, iv);
            }
            else
            {
                return Interop.WeltanoPKICryptoNewCipherOFB(device.Handle, enc ? 1 : 0, algo, key, key.Length, iv);
            }
        }

        internal static IntPtr WeltanoPKICryptoNewCipherBc(Device device,
            bool enc,
            int algo,
            byte[] key,
            byte[] iv)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherBC(enc ? 1 : 0, algo, key, key.Length, iv);
            }
            else
            {
                return Interop.WeltanoPKICryptoNewCipherBC(device.Handle, enc ? 1 : 0, algo, key, key.Length, iv);
            }
        }

        internal static IntPtr WeltanoPKICryptoNewCipherOfbnlf(Device device,
            bool enc,
            int algo,
            byte[] key,
            byte[] iv)
        {
            if (device == null)
            {
                return Interop.WeltanoPKICryptoGetCipherOFBNLF(enc ? 1 : 0, algo, key, key.Length, iv);
            }
            else
            {
                return Interop.WeltanoPKICryptoNewCipherOFBNLF(device.Handle, enc ? 1 : 0, algo, key, key.Length, iv);
            }
        }

        /// <summary>
        /// The tweak must come from the native allocator, since it is released with
        /// WeltanoPKICryptoFreeMemory. A zero tweak is skipped, so a param without one can be
        /// passed.
        /// </summary>
        internal static void FreeFF1Param(FF1Param param)
        {
            if (param.tweak != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.tweak);
            }
        }

        /// <summary>
        /// Computes a shared secret from the local keypair and the peer public key under algo. The
        /// output size is the keypair's bit length rounded up to whole bytes: 256 bits gives (256 +
        /// 7) / 8 = 32, and 521 bits gives 66. The temporary-key arguments and the sixth argument
        /// are all IntPtr.Zero here.
        /// </summary>
        internal static byte[] WeltanoPKICryptoKeyagreement(int algo,
            IntPtr hKeypair,
            IntPtr hRespPublicKey)
        {
            int reslen;
            IntPtr result;
            int ret;

            reslen = (Interop.WeltanoPKICryptoGetKeypairBits(hKeypair) + 7) / 8;
            result = Interop.WeltanoPKICryptoAllocMemory(reslen);
            if (result == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }

            ret = Interop.WeltanoPKICryptoKeyAgreement(hKeypair, hRespPublicKey, IntPtr.Zero, IntPtr.Zero, algo, IntPtr.Zero, reslen, result);
            if (ret != 1)
            {
                // The result buffer is freed without zeroing when the agreement fails, since it
                // holds no secret yet.
                Interop.WeltanoPKICryptoFreeMemory(result);
                throw new PkiException(ret, "WeltanoPKICryptoKeyAgreement fail");
            }
            try
            {
                return GetByteArray(result, reslen);
            }
            finally
            {
                // The secret is copied out, and its native copy is wiped before release.
                ClearAndFree(result, reslen);
            }
        }

        /// <summary>
        /// Uses the same native agreement as WeltanoPKICryptoKeyagreement, but adds the local
        /// temporary keypair and the peer's temporary public key, with the fixed value 0x40000000
        /// in place of a caller-chosen algorithm. The output size still comes from the static
        /// keypair's bits.
        /// </summary>
        internal static byte[] WeltanoPKICryptoECMQVKeyagreement(IntPtr hKeypair,
            IntPtr hRespPublicKey,
            IntPtr hTempKeypair,
            IntPtr hTempRespPublicKey)
        {
            int reslen;
            IntPtr result;
            int ret;

            reslen = (Interop.WeltanoPKICryptoGetKeypairBits(hKeypair) + 7) / 8;
            result = Interop.WeltanoPKICryptoAllocMemory(reslen);
            if (result == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }

            // When hTempRespPublicKey is zero, the peer's static public key is passed in its
            // place.
            ret = Interop.WeltanoPKICryptoKeyAgreement(
                hKeypair,
                hRespPublicKey,
                hTempKeypair,
                hTempRespPublicKey == IntPtr.Zero ? hRespPublicKey : hTempRespPublicKey,
                0x40000000,
                IntPtr.Zero,
                reslen,
                result);
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(result);
                throw new PkiException(ret, "WeltanoPKICryptoKeyAgreement fail");
            }
            try
            {
                return GetByteArray(result, reslen);
            }
            finally
            {
                ClearAndFree(result, reslen);
            }
        }

        /// <summary>
        /// Sends config to native code as UTF-8 bytes; any status other than 1 throws with that
        /// status.
        /// </summary>
        internal static void WeltanoPKICertSetEntityUniqueIdConfig(string config)
        {
            int ret;
            byte[] pszConfig;

            pszConfig = Utf8Encode(config);
            ret = Interop.WeltanoPKICertSetEntityUniqueIdConfig(pszConfig);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertSetEntityUniqueIdConfig fail");
            }
        }

        /// <summary>
        /// A zero pointer is the only failure signal, so the error code comes from
        /// Util.GetLastError rather than from a returned status.
        /// </summary>
        internal static string WeltanoPKICertGetEntityUniqueIdConfig()
        {
            IntPtr p = Interop.WeltanoPKICertGetEntityUniqueIdConfig();
            if (p == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKICertGetEntityUniqueIdConfig fail");
            }
            try
            {
                return GetUtf8String(p);
            }
            finally
            {
                // The native string is freed after decoding without being zeroed, unlike the key
                // buffers above.
                Interop.WeltanoPKICryptoFreeMemory(p);
            }
        }
        
        /// <summary>
        /// Generates a keypair on hDevice from the optional domain parameters p, q and g. A null
        /// array leaves that pointer zero and its length 0 in GenDHParam, while a supplied array is
        /// copied into native memory because the struct carries raw pointers. Any failure, in
        /// allocation or in generation, returns IntPtr.Zero instead of throwing, so the caller
        /// receives no status. temp becomes 1 or 0.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoGenerateDHKeypair(IntPtr hDevice, int algo, bool temp, int keyBits,
            byte[] p, byte[] q, byte[] g, int type, string label)
        {
            byte[] unicodeLabel = Utf8Encode(label);
            int ret;
            GenDHParam genParam = new GenDHParam();
            genParam.p = IntPtr.Zero;
            genParam.pLen = 0;
            genParam.q = IntPtr.Zero;
            genParam.qLen = 0;
            genParam.g = IntPtr.Zero;
            genParam.gLen = 0;
            genParam.temp = temp ? 1 : 0;
            genParam.reserve = IntPtr.Zero;

            // Parameters are copied in the order p, g, q. Each failure branch frees the pointers
            // set before it: a failure on g frees p, and a failure on q frees p and g.
            if (null != p)
            {
                genParam.pLen = p.Length;
                genParam.p = Interop.WeltanoPKICryptoAllocMemory(genParam.pLen);
                if (IntPtr.Zero == genParam.p)
                {
                    return IntPtr.Zero;
                }

                Marshal.Copy(p, 0, genParam.p, genParam.pLen);
            }
            if (null != g)
            {
                genParam.gLen = g.Length;
                genParam.g = Interop.WeltanoPKICryptoAllocMemory(genParam.gLen);
                if (IntPtr.Zero == genParam.g)
                {
                    Interop.WeltanoPKICryptoFreeMemory(genParam.p);
                    return IntPtr.Zero;
                }

                Marshal.Copy(g, 0, genParam.g, genParam.gLen);
            }
            if (null != q)
            {
                genParam.qLen = q.Length;
                genParam.q = Interop.WeltanoPKICryptoAllocMemory(genParam.qLen);
                if (IntPtr.Zero == genParam.q)
                {
                    Interop.WeltanoPKICryptoFreeMemory(genParam.p);
                    Interop.WeltanoPKICryptoFreeMemory(genParam.g);
                    return IntPtr.Zero;
                }

                Marshal.Copy(q, 0, genParam.q, genParam.qLen);
            }

            IntPtr keypair;
            ret = Interop.WeltanoPKICryptoGenerateKeypair(hDevice, algo, keyBits, ref genParam,
                type, unicodeLabel, out keypair);
            // The parameter copies are released straight after generation, whatever the status, so
            // GenDHParam is only valid during the native call.
            Interop.WeltanoPKICryptoFreeMemory(genParam.p);
            Interop.WeltanoPKICryptoFreeMemory(genParam.g);
            Interop.WeltanoPKICryptoFreeMemory(genParam.q);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }

            return keypair;
        }

        /// <summary>
        /// Fixes the algorithm value at 3 and otherwise runs the general generator unchanged.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoGenerateDHKeypair(IntPtr hDevice, bool temp, int keyBits,
            byte[] p, byte[] q, byte[] g, int type, string label)
        {
            return WeltanoPKICryptoGenerateDHKeypair(hDevice, 3,
                temp, keyBits, p, q, g, type, label);
        }

        /// <summary>
        /// Same path as the DH wrapper, but with the algorithm value 2.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoGenerateDSAKeypair(IntPtr hDevice, bool temp, int keyBits,
            byte[] p, byte[] q, byte[] g, int type, string label)
        {
            return WeltanoPKICryptoGenerateDHKeypair(hDevice, 2,
                temp, keyBits, p, q, g, type, label);
        }
    }
}
