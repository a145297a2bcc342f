/*
 * Bridges managed callers to the native PKI library: each method copies managed arrays and strings
 * into buffers from WeltanoPKICryptoAllocMemory, calls one native entry point, turns any output
 * back into a managed array or string, and releases the native memory. Operation methods (SM2 key
 * agreement and Z value, PFX export, the KDFs, certificate request work, extension decoding,
 * random bytes) treat only a native return of 1 as success and otherwise throw PkiException, using
 * code 0 when allocation fails. The IsSupported probes build the same parameter blocks, but return
 * false when allocation fails or the native call returns 0. The import-and-new-cipher helpers
 * report failure as IntPtr.Zero. Input buffers are mostly freed straight after the native call,
 * before its result is checked; output buffers are copied with GetByteArray inside try and freed
 * in finally.
 */
namespace Weltano.Pki
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    internal partial class InteropHelper
    {
        /// <summary>
        /// Runs SM2 key agreement for one side and returns keylen bytes of agreed key. The caller's
        /// long-term and temporary key handles and the peer's two public keys go to the native call
        /// unchanged. When reservePoint is true, the native side also reports a point through
        /// param.point and param.pointlen, which comes back in point; otherwise point is null.
        /// Allocation failure throws PkiException with code 0, and a native failure throws with the
        /// native code.
        /// </summary>
        internal static byte[] WeltanoPKICryptoSM2Keyagreement(IntPtr hKeypair, IntPtr hRespPublicKey, IntPtr hTempKeypair, IntPtr hTempRespPublicKey, bool isSender, int hashAlgo, byte[] id, byte[] respid, int keylen, bool reservePoint, out byte[] point)
        {
            // Starting from default gives every field of the struct zero or IntPtr.Zero, including
            // any field that is not set below.
            SM2KeyagreementParam param = default(SM2KeyagreementParam);
            param.hashalgo = hashAlgo;
            // The identifiers are copied into native memory because the struct carries only
            // pointers and bit lengths.
            param.id = Interop.WeltanoPKICryptoAllocMemory(id.Length);
            if (param.id == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(id, 0, param.id, id.Length);
            // The native side takes identifier lengths in bits, so a 16-byte id is sent as 128.
            param.idbits = id.Length * 8;
            param.respid = Interop.WeltanoPKICryptoAllocMemory(respid.Length);
            if (param.respid == IntPtr.Zero)
            {
                // Each later allocation failure frees the buffers allocated before it, so no path
                // leaks: a failure here frees only id, and a failure for keyData frees both ids.
                Interop.WeltanoPKICryptoFreeMemory(param.id);
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(respid, 0, param.respid, respid.Length);
            param.respidbits = respid.Length * 8;
            param.issender = isSender ? 1 : 0;
            param.reservepoint = reservePoint ? 1 : 0;
            param.point = IntPtr.Zero;
            param.pointlen = 0;
            IntPtr keyData = Interop.WeltanoPKICryptoAllocMemory(keylen);
            if (keyData == IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.id);
                Interop.WeltanoPKICryptoFreeMemory(param.respid);
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            // param goes by ref, so the native call can write param.point and param.pointlen back
            // into this local struct. These are read after the call.
            int ret = Interop.WeltanoPKICryptoKeyAgreement(hKeypair, hRespPublicKey, hTempKeypair, hTempRespPublicKey, 1342177280, ref param, keylen, keyData);
            // The identifier buffers are needed only for the duration of the call, so they are
            // released before ret is checked, on both the success and the failure path.
            Interop.WeltanoPKICryptoFreeMemory(param.id);
            Interop.WeltanoPKICryptoFreeMemory(param.respid);
            // On failure only keyData remains to free. The point buffer is not released on this
            // path.
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
                throw new PkiException(ret, "WeltanoPKICryptoKeyAgreement fail");
            }
            try
            {
                // point is assigned inside try so that the finally block can still release keyData
                // and the native point even if copying throws.
                if (reservePoint)
                {
                    point = GetByteArray(param.point, param.pointlen);
                }
                else
                {
                    point = null;
                }
                
                return GetByteArray(keyData, keylen);
            }
            finally
            {
                // GetByteArray has already run by the time this executes, so the returned array
                // does not depend on native memory.
                Interop.WeltanoPKICryptoFreeMemory(keyData);
                // The native point is freed only when it was requested; with reservePoint false,
                // param.point stays IntPtr.Zero from the setup above.
                if (reservePoint)
                {
                    Interop.WeltanoPKICryptoFreeMemory(param.point);
                }
            }
        }

        /// <summary>
        /// Computes the SM2 Z value for a public key and identifier under hashAlgo. The identifier
        /// uses the same bit-length convention as the key agreement, so a 16-byte id gives idbits
        /// 128.
        /// </summary>
        internal static byte[] WeltanoPKIComputeSM2Z(IntPtr hPublicKey, int hashAlgo, byte[] id)
        {
            SM2SignParam param = default(SM2SignParam);
            param.id = Interop.WeltanoPKICryptoAllocMemory(id.Length);
            if (param.id == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(id, 0, param.id, id.Length);
            param.idbits = id.Length * 8;
            IntPtr z;
            int zlen;
            // The native side allocates z and reports its length in zlen. This method copies it
            // out and then frees it.
            int ret = Interop.WeltanoPKIComputeSM2Z(hPublicKey, hashAlgo, ref param, out z, out zlen);
            // The identifier copy is freed before the result check, so a failure throws without
            // leaving it allocated.
            Interop.WeltanoPKICryptoFreeMemory(param.id);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIComputeSM2Z fail");
            }
            // z is freed only on success, inside finally, once GetByteArray has copied zlen bytes.
            try
            {
                return GetByteArray(z, zlen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(z);
            }
        }

        /// <summary>
        /// Exports hCert as a PKCS#12 blob protected by pwd. Extra certificates and a friendly name
        /// can be added. The result is copied from a buffer that the native side allocates and that
        /// is freed here.
        /// </summary>
        internal static byte[] WeltanoPKICertExportPFX(IntPtr hCert, string pwd, IntPtr[] otherCerts, string friendlyName)
        {
            IntPtr p12Sign;
            int length;
            // The password goes to the native side as UTF-8 bytes, produced by Utf8Encode.
            byte[] pwdBin = Utf8Encode(pwd);
            byte[] friendlyBin = null;
            if (friendlyName != null)
            {
                friendlyBin = Utf8Encode(friendlyName);
            }
            int ret;
            // The four branches choose between Interop overloads. A missing certificate list is
            // sent as IntPtr.Zero with count 0, and a missing friendly name as IntPtr.Zero;
            // otherwise the array and its length, or the encoded name, are passed.
            if (otherCerts == null)
            {
                if (friendlyName == null)
                {
                    ret = Interop.WeltanoPKICertExportPFX(hCert, pwdBin, IntPtr.Zero, 0, IntPtr.Zero, out p12Sign, out length);
                }
                else
                {
                    ret = Interop.WeltanoPKICertExportPFX(hCert, pwdBin, IntPtr.Zero, 0, friendlyBin, out p12Sign, out length);
                }
            }
            else
            {
                if (friendlyName == null)
                {
                    ret = Interop.WeltanoPKICertExportPFX(hCert, pwdBin, otherCerts, otherCerts.Length, IntPtr.Zero, out p12Sign, out length);
                }
                else
                {
                    ret = Interop.WeltanoPKICertExportPFX(hCert, pwdBin, otherCerts, otherCerts.Length, friendlyBin, out p12Sign, out length);
                }
            }
            // Nothing native has been allocated on this path, so a failed export throws without
            // cleanup.
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertExportPFX fail");
            }
            // The buffer p12Sign, allocated on the native side, is released with the same free
            // call used for locally allocated buffers, after its length bytes are copied.
            try
            {
                return GetByteArray(p12Sign, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(p12Sign);
            }
        }

        /// <summary>
        /// Derives keyLen bytes from data[offset .. offset+length) with the KDF selected by
        /// kdfAlgo, using hashAlgo, salt and iter. Salt is copied to native memory, and saltlen is
        /// in bytes, not bits as in the SM2 parameters.
        /// </summary>
        internal static byte[] WeltanoPKIPKCS5KDF(int kdfAlgo, int hashAlgo, byte[] salt, int iter, byte[] data, int offset, int length, int keyLen)
        {
            PKCS5PBKDFParam param = default(PKCS5PBKDFParam);
            param.hashalgo = hashAlgo;
            param.salt = Interop.WeltanoPKICryptoAllocMemory(salt.Length);
            if (param.salt == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(salt, 0, param.salt, salt.Length);
            param.saltlen = salt.Length;
            param.iter = iter;

            IntPtr keyData = Interop.WeltanoPKICryptoAllocMemory(keyLen);
            if (keyData == IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.salt);
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            int ret;
            // With offset 0, the array is passed as is and only length is given to the native
            // side. Any other offset copies the slice into a new array first, because the native
            // call takes no offset. For example, offset 4 and length 8 sends data[4..11] as an
            // 8-byte buffer.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKIKDF(kdfAlgo, ref param, data, length, keyLen, keyData);
            }
            else
            {
                // Array.Copy throws ArgumentException when offset plus length goes past data, and
                // this happens before any native call.
                byte[] buffer = new byte[length];
                Array.Copy(data, offset, buffer, 0, length);
                ret = Interop.WeltanoPKIKDF(kdfAlgo, ref param, buffer, length, keyLen, keyData);
            }
            // The salt is released before ret is checked, so the failure branch has only keyData
            // left to free.
            Interop.WeltanoPKICryptoFreeMemory(param.salt);
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
                throw new PkiException(ret, "WeltanoPKIKDF fail");
            }
            try
            {
                return GetByteArray(keyData, keyLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
            }
        }

        /// <summary>
        /// Derives keyLen bytes using the PKCS#12 key derivation. The UTF-8 bytes of pwd serve as
        /// the input data, and id, flag, salt and iter go in PKCS12KDFParam. Failure handling and
        /// buffer ownership match WeltanoPKIPKCS5KDF.
        /// </summary>
        internal static byte[] WeltanoPKIPKCS12KDF(int hashAlgo, int flag, int id, byte[] salt, int iter, string pwd, int keyLen)
        {
            // The password is encoded before any native allocation, so an encoding error leaves
            // nothing to free.
            byte[] pwdBin = Utf8Encode(pwd);
            PKCS12KDFParam param = default(PKCS12KDFParam);
            param.hashalgo = hashAlgo;
            param.flag = flag;
            param.id = id;
            param.salt = Interop.WeltanoPKICryptoAllocMemory(salt.Length);
            if (param.salt == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(salt, 0, param.salt, salt.Length);
            param.saltlen = salt.Length;
            param.iter = iter;

            IntPtr keyData = Interop.WeltanoPKICryptoAllocMemory(keyLen);
            if (keyData == IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.salt);
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }

            // The fixed selector 3 picks this KDF in the shared WeltanoPKIKDF entry point; the DH
            // and ECC wrappers below pass 4 and 5.
            int ret = Interop.WeltanoPKIKDF(3, ref param, pwdBin, pwdBin.Length, keyLen, keyData);
            Interop.WeltanoPKICryptoFreeMemory(param.salt);
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
                throw new PkiException(ret, "WeltanoPKIKDF fail");
            }
            try
            {
                return GetByteArray(keyData, keyLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
            }
        }
        /// <summary>
        /// Same input slicing rules as WeltanoPKIPKCS5KDF. kekoid goes to the native side as a
        /// zero-terminated UTF-8 string, and partyainfo is optional.
        /// </summary>
        internal static byte[] WeltanoPKIDHKDF(int hashAlgo, string kekoid, byte[] partyainfo, byte[] data, int offset, int length, int keyLen)
        {
            DHKDFParam param = default(DHKDFParam);
            param.hashalgo = hashAlgo;
            // kekoid is encoded once. Its byte count sizes the native copy and gives the position
            // of the terminator.
            byte[] oid = Utf8Encode(kekoid);
            // One extra byte holds the zero terminator. A 9-byte encoded OID needs 10 bytes, with
            // byte index 9 set to 0.
            param.kekoid = Interop.WeltanoPKICryptoAllocMemory(oid.Length + 1);
            if (param.kekoid == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(oid, 0, param.kekoid, oid.Length);
            Marshal.WriteByte(param.kekoid, oid.Length, (byte)0);
            // A null partyainfo is sent as IntPtr.Zero with length 0. The cleanup code below tests
            // partyainfo against IntPtr.Zero to know whether there is a buffer to free.
            if (partyainfo == null)
            {
                param.partyainfo = IntPtr.Zero;
                param.partyainfolen = 0;
            }
            else
            {
                param.partyainfo = Interop.WeltanoPKICryptoAllocMemory(partyainfo.Length);
                if (param.partyainfo == IntPtr.Zero)
                {
                    Interop.WeltanoPKICryptoFreeMemory(param.kekoid);
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
                }
                Marshal.Copy(partyainfo, 0, param.partyainfo, partyainfo.Length);
                param.partyainfolen = partyainfo.Length;
            }

            IntPtr keyData = Interop.WeltanoPKICryptoAllocMemory(keyLen);
            if (keyData == IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.kekoid);
                // kekoid is always allocated by this point, but partyainfo exists only when the
                // caller supplied it.
                if (param.partyainfo != IntPtr.Zero)
                {
                    Interop.WeltanoPKICryptoFreeMemory(param.partyainfo);
                }
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            int ret;
            if (offset == 0)
            {
                // Selector 4 picks the DH KDF, and the same DHKDFParam is passed in both slicing
                // branches.
                ret = Interop.WeltanoPKIKDF(4, ref param, data, length, keyLen, keyData);
            }
            else
            {
                byte[] buffer = new byte[length];
                Array.Copy(data, offset, buffer, 0, length);
                ret = Interop.WeltanoPKIKDF(4, ref param, buffer, length, keyLen, keyData);
            }
            // Both parameter buffers are freed before the result check, matching the order used in
            // the other KDF wrappers.
            Interop.WeltanoPKICryptoFreeMemory(param.kekoid);
            if (param.partyainfo != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.partyainfo);
            }
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
                throw new PkiException(ret, "WeltanoPKIKDF fail");
            }
            try
            {
                return GetByteArray(keyData, keyLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
            }
        }
        /// <summary>
        /// Same input slicing rules as WeltanoPKIPKCS5KDF. A null sharedInfo is sent as
        /// IntPtr.Zero with length 0.
        /// </summary>
        internal static byte[] WeltanoPKIECCKDF(int hashAlgo, byte[] sharedInfo, byte[] data, int offset, int length, int keyLen)
        {
            ECCKDFParam param = default(ECCKDFParam);
            param.hashalgo = hashAlgo;
            // The shared info is optional. When it is supplied, a copy goes into native memory and
            // its byte length is recorded.
            if (sharedInfo == null)
            {
                param.sharedinfo = IntPtr.Zero;
                param.sharedinfolen = 0;
            }
            else
            {
                param.sharedinfo = Interop.WeltanoPKICryptoAllocMemory(sharedInfo.Length);
                if (param.sharedinfo == IntPtr.Zero)
                {
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
                }
                Marshal.Copy(sharedInfo, 0, param.sharedinfo, sharedInfo.Length);
                param.sharedinfolen = sharedInfo.Length;
            }

            IntPtr keyData = Interop.WeltanoPKICryptoAllocMemory(keyLen);
            if (keyData == IntPtr.Zero)
            {
                // Only the optional shared-info buffer can exist at this point, so it is freed
                // only when non-zero.
                if (param.sharedinfo != IntPtr.Zero)
                {
                    Interop.WeltanoPKICryptoFreeMemory(param.sharedinfo);
                }
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            int ret;
            if (offset == 0)
            {
                // Selector 5 picks the ECC KDF entry in the shared WeltanoPKIKDF call.
                ret = Interop.WeltanoPKIKDF(5, ref param, data, length, keyLen, keyData);
            }
            else
            {
                byte[] buffer = new byte[length];
                Array.Copy(data, offset, buffer, 0, length);
                ret = Interop.WeltanoPKIKDF(5, ref param, buffer, length, keyLen, keyData);
            }
            // The shared info is released before ret is checked, so only keyData is left for the
            // failure and success paths.
            if (param.sharedinfo != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.sharedinfo);
            }
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
                throw new PkiException(ret, "WeltanoPKIKDF fail");
            }
            try
            {
                return GetByteArray(keyData, keyLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(keyData);
            }
        }
        /// <summary>
        /// Sets one string attribute on a certificate request and returns the native result code
        /// without checking it. A null value throws ArgumentException before any encoding.
        /// </summary>
        internal static int WeltanoPKICertReqSetStringAttribute(IntPtr hCertReq, int attrId, string value)
        {
            if (value == null)
            {
                throw new ArgumentException("WeltanoPKICertReqSetStringAttribute输入空指针");
            }
            byte[] valueBin = Utf8Encode(value);
            return Interop.WeltanoPKICertReqSetStringAttribute(hCertReq, attrId, valueBin);
        }
        /// <summary>
        /// Sets a multi-string attribute on a certificate request. Null or empty arrays are
        /// rejected. The strings are packed into one native buffer by GetStringArrayLength and
        /// CopyStringArrayData, and the packed buffer is freed before the result is checked.
        /// </summary>
        internal static void WeltanoPKICertReqSetStringArrayAttribute(IntPtr hCertReq, int attrId, string[] value)
        {
            if (value == null || value.Length == 0)
            {
                throw new ArgumentException("WeltanoPKICertReqSetStringArrayAttribute输入空数据");
            }
            IntPtr stringArray;

            // The buffer size and the writer below must agree byte for byte, or
            // CopyStringArrayData would write past the allocation.
            int length = GetStringArrayLength(value);
            stringArray = Interop.WeltanoPKICryptoAllocMemory(length);
            if (stringArray == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            // This must run after the allocation check, because it writes straight into the native
            // buffer through Marshal.WriteByte.
            CopyStringArrayData(stringArray, value);
            int ret = Interop.WeltanoPKICertReqSetStringAttribute(hCertReq, attrId, stringArray);
            // The packed strings are freed whether the call succeeds or fails.
            Interop.WeltanoPKICryptoFreeMemory(stringArray);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertReqSetStringAttribute fail");
            }
        }
        /// <summary>
        /// Computes the packed size: each string's UTF-8 byte count plus one terminator, then one
        /// more zero for the end of the list. For {"ab","c"} this gives 2+1+1+1+1 = 6 bytes, laid
        /// out as "ab\0c\0\0".
        /// </summary>
        private static int GetStringArrayLength(String[] value)
        {
            int length = 0;
            UTF8Encoding utf8 = new UTF8Encoding();
            for (int i = 0; i < value.Length; i++)
            {
                length += utf8.GetByteCount(value[i]);
                // This byte holds the zero that ends each string.
                length += 1;
            }
            // The final extra zero marks the end of the list, so an empty string inside the list
            // still leaves a distinguishable end.
            length += 1;
            return length;
        }
        /// <summary>
        /// Writes the layout sized by GetStringArrayLength: each string's UTF-8 bytes followed by a
        /// 0, then a closing 0. offset tracks the next byte to write.
        /// </summary>
        private static void CopyStringArrayData(IntPtr data, String[] value)
        {
            int offset = 0;
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] buffer;
            for (int i = 0; i < value.Length; i++)
            {
                // The per-string buffer is sized with the same UTF-8 count used by
                // GetStringArrayLength, which keeps the two in step.
                buffer = new byte[utf8.GetByteCount(value[i])];
                utf8.GetBytes(value[i], 0, value[i].Length, buffer, 0);
                for (int j = 0; j < buffer.Length; j++)
                {
                    Marshal.WriteByte(data, offset, buffer[j]);
                    offset += 1;
                }
                Marshal.WriteByte(data, offset, 0);
                offset += 1;
            }
            // This terminating zero lands at the last allocated byte, length minus one.
            Marshal.WriteByte(data, offset, 0);
        }

        /// <summary>
        /// Signs the certificate request with hKeypair under signAlgo, passing no extra parameters
        /// (IntPtr.Zero). It returns the bytes produced on the native side and then frees them.
        /// </summary>
        internal static byte[] WeltanoPKICertReqSign(IntPtr hCertReq, IntPtr hKeypair, int signAlgo)
        {
            IntPtr sign;
            int length;
            int ret = Interop.WeltanoPKICertReqSign(hCertReq, hKeypair, signAlgo, IntPtr.Zero, out sign, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertReqSign fail");
            }
            try
            {
                return GetByteArray(sign, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(sign);
            }
        }
        /// <summary>
        /// This overload always uses signature algorithm 22 with a PSSParam carrying the MGF
        /// algorithm, salt length and hash. The result is copied and freed as in the overload
        /// above.
        /// </summary>
        internal static byte[] WeltanoPKICertReqSign(IntPtr hCertReq, IntPtr hKeypair, int mgfAlgo, int saltLen, int hashAlgo)
        {
            IntPtr sign;
            int length;
            PSSParam param;
            param.hashalgo = hashAlgo;
            param.mgfalgo = mgfAlgo;
            param.saltlen = saltLen;
            // The PSS fields are all set above because the struct is declared without an
            // initializer and passed by ref.
            int ret = Interop.WeltanoPKICertReqSign(hCertReq, hKeypair, 22, ref param, out sign, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertReqSign fail");
            }
            try
            {
                return GetByteArray(sign, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(sign);
            }
        }

        /// <summary>
        /// Reads a multi-string attribute. It returns null instead of throwing when the native call
        /// fails, and otherwise hands the native pointer to GetStringArray before freeing it.
        /// </summary>
        internal static string[] WeltanoPKICertReqGetStringArrayAttribute(IntPtr hCertReq, int attrId)
        {
            IntPtr stringArray;
            int ret = Interop.WeltanoPKICertReqGetStringAttribute(hCertReq, attrId, out stringArray);
            if (ret != 1)
            {
                // Callers must treat null as "not available": no exception or native code is
                // surfaced here.
                return null;
            }
            try
            {
                return GetStringArray(stringArray);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(stringArray);
            }
        }
        /// <summary>
        /// Reads a single string attribute as UTF-8 through GetUtf8String. Like the array version,
        /// it returns null when the native call fails.
        /// </summary>
        internal static string WeltanoPKICertReqGetStringAttribute(IntPtr hCertReq, int attrId)
        {
            IntPtr str;
            int ret = Interop.WeltanoPKICertReqGetStringAttribute(hCertReq, attrId, out str);
            if (ret != 1)
            {
                return null;
            }
            try
            {
                return GetUtf8String(str);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(str);
            }
        }
        /// <summary>
        /// Returns the request subject as raw bytes copied from native memory. Unlike the attribute
        /// getters, a failure here throws PkiException.
        /// </summary>
        internal static byte[] WeltanoPKICertReqGetSubject(IntPtr hCertReq)
        {
            IntPtr subject;
            int length;
            int ret = Interop.WeltanoPKICertReqGetSubject(hCertReq, out subject, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertReqGetSubject fail");
            }
            try
            {
                return GetByteArray(subject, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(subject);
            }
        }
        /// <summary>
        /// Returns the encoded certificate request, copied out of the buffer the native side
        /// allocates and then freed.
        /// </summary>
        internal static byte[] WeltanoPKICertReqGetEncode(IntPtr hCertReq)
        {
            IntPtr encode;
            int length;
            int ret = Interop.WeltanoPKICertReqGetEncode(hCertReq, out encode, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertReqGetEncode fail");
            }
            try
            {
                return GetByteArray(encode, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(encode);
            }
        }

        /// <summary>
        /// Decodes a string extension of the given type from the first extlen bytes of ext, and
        /// returns the decoded bytes that the native side allocates.
        /// </summary>
        internal static byte[] WeltanoPKIDecodeStringExtension(int type, byte[] ext, int extlen)
        {
            IntPtr result;
            int length;
            int ret = Interop.WeltanoPKIDecodeStringExtension(type, ext, extlen, out result, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIDecodeStringExtension fail");
            }
            try
            {
                return GetByteArray(result, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(result);
            }
        }
        /// <summary>
        /// Fills a buffer allocated here with length random bytes from hDevice, copies them into a
        /// managed array and frees the buffer on every path.
        /// </summary>
        internal static byte[] WeltanoPKICryptoGenerateRandom(IntPtr hDevice, int length)
        {
            IntPtr data = Interop.WeltanoPKICryptoAllocMemory(length);
            if (data == IntPtr.Zero)
            {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            int ret = Interop.WeltanoPKICryptoGenerateRandom(hDevice, length, data);
            if (ret != 1)
            {
                Interop.WeltanoPKICryptoFreeMemory(data);
                throw new PkiException(ret, "WeltanoPKICryptoGenerateRandom fail");
            }
            try
            {
                return GetByteArray(data, length);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(data);
            }
        }
        /// <summary>
        /// Any non-zero native result counts as supported here, while the operation methods above
        /// require exactly 1.
        /// </summary>
        internal static bool IsSupportedAlgorithm(IntPtr hDevice, int algo, int keyBits, int usage)
        {
            int ret = Interop.WeltanoPKICryptoIsSupportedAlgorithm(hDevice, algo, keyBits, usage, IntPtr.Zero);
            
            if (ret == 0)
            {       
                return false;
            }
            return true;
        }
        /// <summary>
        /// effectiveKeyBits is a by-value parameter, so passing it by ref lets the native side read
        /// it without any change reaching the caller.
        /// </summary>
        internal static bool IsSupportedRc2EcbMode(IntPtr hDevice, int algo, int keyBits, int usage, int effectiveKeyBits)
        {
            int ret = Interop.WeltanoPKICryptoIsSupportedRc2Ecb(hDevice, algo, keyBits, usage, ref effectiveKeyBits);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes CBC support with a 32-byte zero IV buffer. The IV contents are not meaningful for
        /// the question being asked.
        /// </summary>
        internal static bool IsSupportedCbc(IntPtr hDevice, int algo, int keyBits, int usage)
        {
            byte[] iv = new byte[32];
            int ret = Interop.WeltanoPKICryptoIsSupportedCbc(hDevice, algo, keyBits, usage, iv);
            
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes CTR support using a CtrParam with bitCount and a zeroed 256-byte IV array.
        /// </summary>
        internal static bool IsSupportedCtr(IntPtr hDevice, int algo, int keyBits, int usage, int bitCount)
        {
            CtrParam param;
            param.bitCount = bitCount;
            param.iv = new byte[256];
            int ret = Interop.WeltanoPKICryptoIsSupportedCtr(hDevice, algo, keyBits, usage, ref param);
            
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Probes RC2 CBC support with the effective key bits and an 8-byte zero IV.
        /// </summary>
        internal static bool IsSupportedRc2CbcMode(IntPtr hDevice, int algo, int keyBits, int usage, int effectiveKeyBits)
        {
            RC2CbcParam param;
            param.effectiveKeyBits = effectiveKeyBits;
            param.iv = new byte[8];
            int ret = Interop.WeltanoPKICryptoIsSupportedRc2Cbc(hDevice, algo, keyBits, usage, ref param);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// hashAlgo is a local copy, so passing it by ref does not affect the caller.
        /// </summary>
        internal static bool IsSupportedSm2Encrypt(IntPtr hDevice, int algo, int keyBits, int usage, int hashAlgo)
        {
            int ret = Interop.WeltanoPKICryptoIsSupportedSm2Encrypt(hDevice, algo, keyBits, usage, ref hashAlgo);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes RSA key-pair generation with an explicit public exponent e, using the fixed
        /// algorithm 1 and usage 7. Unlike the operation methods, an allocation failure gives false
        /// instead of an exception.
        /// </summary>
        internal static bool IsSupportedGenRSAKeyPair(IntPtr hDevice, bool temp, int keyBits, byte[] e)
        {
            GenRSAParam param;
            param.e = IntPtr.Zero;
            param.eLen = e.Length;
            param.m_temp = temp ? 1 : 0;
            param.reserve = IntPtr.Zero;
            // The earlier IntPtr.Zero assignment to e is replaced here. The exponent copy is freed
            // straight after the native call.
            param.e = Interop.WeltanoPKICryptoAllocMemory(param.eLen);
            if (param.e == IntPtr.Zero)
            {
                return false;
            }
            Marshal.Copy(e, 0, param.e, param.eLen);
            int ret = Interop.WeltanoPKICryptoIsSupportedGenRSAKeyPair(hDevice, 1, keyBits, 7, ref param);
            Interop.WeltanoPKICryptoFreeMemory(param.e);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// This overload sends no exponent (IntPtr.Zero with length 0), so it needs no native
        /// allocation and has nothing to free.
        /// </summary>
        internal static bool IsSupportedGenRSAKeyPair(IntPtr hDevice, bool temp, int keyBits)
        {
            GenRSAParam param;
            param.e = IntPtr.Zero;
            param.eLen = 0;
            param.m_temp = temp ? 1 : 0;
            param.reserve = IntPtr.Zero;
            int ret = Interop.WeltanoPKICryptoIsSupportedGenRSAKeyPair(hDevice, 1, keyBits, 7, ref param);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes ECC key-pair generation for a curve with the fixed algorithm 4 and usage 7. The
        /// key size comes from GetECCBits.
        /// </summary>
        internal static bool IsSupportedGenECCKeyPair(IntPtr hDevice, bool temp, int curve)
        {
            int keyBits = GetECCBits(curve);
            // A negative bit count from GetECCBits ends the probe with false, without a native
            // call.
            if (keyBits < 0)
            {
                return false;
            }
            GenECCParam param;
            param.curve = curve;
            param.temp = temp ? 1 : 0;
            param.reserve = IntPtr.Zero;
            int ret = Interop.WeltanoPKICryptoIsSupportedGenECCKeyPair(hDevice, 4, keyBits, 7, ref param);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds the same parameters as WeltanoPKICryptoSM2Keyagreement but only asks whether the
        /// device supports them. The key length goes in bits, so keylen 16 gives 128. Allocation
        /// failure returns false.
        /// </summary>
        internal static bool IsSupportedSM2Keyagreement(IntPtr hDevice, bool isSender, int hashAlgo, byte[] id, byte[] respid, int keylen, bool reservePoint)
        {
            SM2KeyagreementParam param = default(SM2KeyagreementParam);
            param.hashalgo = hashAlgo;
            param.id = Interop.WeltanoPKICryptoAllocMemory(id.Length);
            if (param.id == IntPtr.Zero)
            {
                return false;
            }
            Marshal.Copy(id, 0, param.id, id.Length);
            param.idbits = id.Length * 8;
            param.respid = Interop.WeltanoPKICryptoAllocMemory(respid.Length);
            if (param.respid == IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.id);
                return false;
            }
            Marshal.Copy(respid, 0, param.respid, respid.Length);
            param.respidbits = respid.Length * 8;
            param.issender = isSender ? 1 : 0;
            param.reservepoint = reservePoint ? 1 : 0;
            param.point = IntPtr.Zero;
            param.pointlen = 0;
            int ret = Interop.WeltanoPKICryptoIsSupportedSM2KeyAgreement(hDevice, 1342177280, keylen * 8, 8, ref param);
            Interop.WeltanoPKICryptoFreeMemory(param.id);
            Interop.WeltanoPKICryptoFreeMemory(param.respid);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes RSA OAEP encryption with the fixed algorithm 32. The optional label is copied
        /// into native memory and freed after the call, and a null label is sent as IntPtr.Zero
        /// with length 0.
        /// </summary>
        internal static bool IsSupportedRSAOaepEncrypt(IntPtr hDevice, int keyBits, int usage, int hashAlgo, int mgfAlgo, byte[] label)
        {
            OAEPParam oaepParam = default(OAEPParam);
            oaepParam.hashalgo = hashAlgo;
            oaepParam.mgfalgo = mgfAlgo;
            if (label != null)
            {
                oaepParam.label = Interop.WeltanoPKICryptoAllocMemory(label.Length);
                if (oaepParam.label == IntPtr.Zero)
                {
                    return false;
                }
                Marshal.Copy(label, 0, oaepParam.label, label.Length);
                oaepParam.labellen = label.Length;
            }
            else
            {
                oaepParam.label = IntPtr.Zero;
                oaepParam.labellen = 0;
            }
            int ret = Interop.WeltanoPKICryptoIsSupportedRSAOaepEncrypt(hDevice, 32, keyBits, usage, ref oaepParam);
            // The label is freed only when it was allocated, which is exactly when the caller
            // passed one.
            if (label != null)
            {
                Interop.WeltanoPKICryptoFreeMemory(oaepParam.label);
            }
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes RSA PSS signing with the fixed algorithm 512 and a PSSParam holding the hash, MGF
        /// and salt length.
        /// </summary>
        internal static bool IsSupportedRSAPssSign(IntPtr hDevice, int keyBits, int usage, int mgfAlgo, int saltLen, int hashAlgo)
        {
            PSSParam pssParam;
            pssParam.hashalgo = hashAlgo;
            pssParam.mgfalgo = mgfAlgo;
            pssParam.saltlen = saltLen;
            int ret = Interop.WeltanoPKICryptoIsSupportedRSAPssSign(hDevice, 512, keyBits, usage, ref pssParam);
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Probes key import under pubkeyEncAlgo. The parameter block gets up to two native
        /// buffers, each allocated only in the case that needs it; both are freed after the call
        /// when non-zero.
        /// </summary>
        internal static bool IsSupportedImportKeyEncrypt(IntPtr hDevice, int algo, int keyBits, int usage, int pubkeyEncAlgo)
        {
            ImportKeyParam param;
            param.pubkeyencalgo = pubkeyEncAlgo;
            param.pubkeyencparam = IntPtr.Zero;
            param.param = IntPtr.Zero;
            // When pubkeyEncAlgo is 0, a 4-byte block holding the integer 28672 is attached as the
            // public-key encryption parameter.
            if (pubkeyEncAlgo == 0)
            {
                param.pubkeyencparam = Interop.WeltanoPKICryptoAllocMemory(4);
                if (param.pubkeyencparam == IntPtr.Zero)
                {
                    return false;
                }
                Marshal.WriteInt32(param.pubkeyencparam, 28672);
            }
            // For these six algorithm values, a 32-byte block is attached as param.param. If that
            // allocation fails, the earlier block is freed before returning false.
            if (algo == 67108864 || algo == 79691776
                || algo == 41943040 || algo == 54525952
                || algo == 8388608 || algo == 16777216)
            {
                param.param = Interop.WeltanoPKICryptoAllocMemory(32);
                if (param.param == IntPtr.Zero)
                {
                    if (param.pubkeyencparam != IntPtr.Zero)
                    {
                        Interop.WeltanoPKICryptoFreeMemory(param.pubkeyencparam);
                    }
                    return false;
                }
            }
            int ret = Interop.WeltanoPKICryptoIsSupportedImportKeyEncrypt(hDevice, algo, keyBits, usage, ref param);
            // Both frees test for IntPtr.Zero, because either pointer may have been left unset
            // depending on pubkeyEncAlgo and algo.
            if (param.param != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.param);
            }
            if (param.pubkeyencparam != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.pubkeyencparam);
            }
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same as IsSupportedImportKeyEncrypt, except that param.param is always attached for
        /// every algo: a 300-byte block whose first four bytes hold bitCount.
        /// </summary>
        internal static bool IsSupportedImportKeyEncryptCtr(IntPtr hDevice, int algo, int keyBits, int usage, int pubkeyEncAlgo, int bitCount)
        {
            ImportKeyParam param;
            param.pubkeyencalgo = pubkeyEncAlgo;
            param.pubkeyencparam = IntPtr.Zero;
            param.param = IntPtr.Zero;
            if (pubkeyEncAlgo == 0)
            {
                param.pubkeyencparam = Interop.WeltanoPKICryptoAllocMemory(4);
                if (param.pubkeyencparam == IntPtr.Zero)
                {
                    return false;
                }
                Marshal.WriteInt32(param.pubkeyencparam, 28672);
            }
            // The cleanup on failure mirrors the general version: the optional 4-byte block is
            // freed only if it was allocated.
            param.param = Interop.WeltanoPKICryptoAllocMemory(300);
            if (param.param == IntPtr.Zero)
            {
                if (param.pubkeyencparam != IntPtr.Zero)
                {
                    Interop.WeltanoPKICryptoFreeMemory(param.pubkeyencparam);
                }
                return false;
            }
            // Only the first Int32 of the 300-byte block is written here.
            Marshal.WriteInt32(param.param, bitCount);
            int ret = Interop.WeltanoPKICryptoIsSupportedImportKeyEncrypt(hDevice, algo, keyBits, usage, ref param);
            if (param.param != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.param);
            }
            if (param.pubkeyencparam != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.pubkeyencparam);
            }
            if (ret == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Passes the device type list to the native side as a packed Int32 array and returns the
        /// native device handle. An allocation failure returns IntPtr.Zero, the same value callers
        /// would check for any other failure.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoGetAllDevicesEx(int[] types, int flag)
        {
            int length = types.Length;

            // Each type takes 4 bytes, so three types need a 12-byte buffer, written at offsets 0,
            // 4 and 8.
            IntPtr typesIntPtr = Interop.WeltanoPKICryptoAllocMemory(4 * length);
            if (typesIntPtr == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            for (int i = 0; i < length; i++)
            {
                Marshal.WriteInt32(typesIntPtr, 4 * i, types[i]);
            }
            IntPtr device = Interop.WeltanoPKICryptoGetAllDevicesEx(typesIntPtr, length, flag);

            // The type list is freed as soon as the call returns, so only the returned handle
            // remains.
            Interop.WeltanoPKICryptoFreeMemory(typesIntPtr);
            return device;
        }
        /// <summary>
        /// Imports the encrypted key enckey under hKeypair and creates a cipher for encryption or
        /// decryption. Native failure gives IntPtr.Zero instead of an exception, and callers must
        /// check for it. The Cbc, Ctr and Rc2Ecb variants below follow the same rule and differ
        /// only in the mode parameter they pass.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipher(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo)
        {
            IntPtr hCipher;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipher(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, IntPtr.Zero, out hCipher);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hCipher;
        }
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherCbcMode(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, byte[] iv)
        {
            IntPtr hCipher;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherCbcMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, iv, out hCipher);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hCipher;
        }
        /// <summary>
        /// ctrParam arrives as a struct copy, so any change the native call makes to it through ref
        /// stays inside this method.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewCipherCtrMode(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, CtrParam ctrParam)
        {
            IntPtr hCipher;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewCipherCtrMode(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref ctrParam, out hCipher);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hCipher;
        }
        /// <summary>
        /// efffBits is the caller's value copied into a parameter, and it is passed by ref only to
        /// meet the native signature.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeyAndNewRc2Ecb(IntPtr hKeypair, int pubkeyencalgo, byte[] enckey, bool enc, int algo, int efffBits)
        {
            IntPtr hCipher;
            int ret = Interop.WeltanoPKICryptoImportKeyAndNewRc2Ecb(hKeypair, pubkeyencalgo, IntPtr.Zero, enckey, enckey.Length, enc ? 1 : 0, algo, ref efffBits, out hCipher);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hCipher;
        }
    }
}
