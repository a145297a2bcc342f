/*
 * Wraps native PKI calls for JWT messages, global configuration, certificate-based operations,
 * device access, DER/JSON conversion and SM9 keys. It turns native status codes into PkiException
 * and native buffers into managed arrays, strings, Json or wrapper objects. Most methods share one
 * shape: call the Interop entry point with an out pointer and length, and throw unless the status
 * is 1. They then copy the buffer with GetByteArray or GetUtf8String and release it with
 * WeltanoPKICryptoFreeMemory in a finally block. Calls that return a pointer instead of a status
 * signal failure with IntPtr.Zero, and the error code then comes from Util.GetLastError; a few
 * getters turn -7 into an empty or null result. Methods taking an offset pass the caller's array
 * directly when the offset is zero, otherwise they copy the requested slice into a new array
 * first.
 */
#pragma warning disable 108
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
    internal partial class InteropHelper
    {
        #region WeltanoPKIMsg
        /// <summary>
        /// Computes a MAC over the JWT behind hJWT with a symmetric key and returns the native
        /// output decoded as UTF-8 text. The managed algorithm id is first mapped to a native id.
        /// key.Length is read directly, so a null key throws NullReferenceException before any
        /// native call is made.
        /// </summary>
        internal static string WeltanoPKIMsgJWTMac(IntPtr hJWT, byte[] key, int algo)
        {
            int ret;
            IntPtr outMac;
            int outMacLen;

            // The PSS parameters start zeroed and are passed by reference to ToCJwsAlgorithm. Only
            // the id it returns is handed on to the native MAC call.
            PSSParam pssParam = new PSSParam();
            pssParam.hashalgo = 0;
            pssParam.mgfalgo = 0;
            pssParam.saltlen = 0;

            int osalgo = InteropHelper.ToCJwsAlgorithm(algo, ref pssParam);

            // -1 from the mapping means the algorithm has no native equivalent. The fixed code -9
            // is used because there is no native status to report yet.
            if (osalgo == -1)
            {
                throw new PkiException(-9, "bad jwt mac algo");
            }

            // IntPtr.Zero is passed for the algorithm parameter block, so no extra parameters go
            // with the MAC.
            ret = Interop.WeltanoPKIMsgJWTMac(hJWT, osalgo, IntPtr.Zero, key, key.Length, out outMac, out outMacLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTMac fail");
            }

            // Decoding happens only after the status check, so outMac is read and freed only when
            // the call succeeded. The finally block frees the native buffer even if copying or
            // decoding throws.
            try
            {
                byte[] bMac = GetByteArray(outMac, outMacLen);
                // A default UTF8Encoding replaces invalid byte sequences with U+FFFD rather than
                // throwing, so a malformed buffer still yields a string.
                UTF8Encoding outenc = new UTF8Encoding();
                return outenc.GetString(bMac);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outMac);
            }
        }

        /// <summary>
        /// Encrypts the JWT for the certificate's public key with the given content-encryption and
        /// key-encryption algorithm ids and returns the encoded result as text. This overload sends
        /// no key-agreement parameters (IntPtr.Zero), and certIdType is passed through unchanged.
        /// </summary>
        internal static string WeltanoPKIMsgJWTEncryptByCert(
            IntPtr hJWT,
            int cekAlgo,
            Certificate cert,
            int kekAlgo,
            int certIdType)
        {
            int ret;
            IntPtr outEncode;
            int outEncodeLen;

            ret = Interop.WeltanoPKIMsgJWTEncryptByCert(
                hJWT,
                cekAlgo,
                cert.Handle,
                kekAlgo,
                IntPtr.Zero,
                certIdType,
                out outEncode,
                out outEncodeLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTEncryptByCert fail");
            }

            try
            {
                byte[] bEncode = GetByteArray(outEncode, outEncodeLen);
                UTF8Encoding outenc = new UTF8Encoding();
                return outenc.GetString(bEncode);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }

        /// <summary>
        /// Same as the certificate overload above, but it also supplies partyUInfo and partyVInfo
        /// as ECDH-ES parameters in a struct passed by reference.
        /// </summary>
        internal static string WeltanoPKIMsgJWTEncryptByCert(
            IntPtr hJWT,
            int cekAlgo,
            Certificate cert,
            int kekAlgo,
            byte[] partyUInfo,
            byte[] partyVInfo,
            int certIdType)
        {
            // ToJWEEcdhESParam builds a struct whose partyUInfo and partyVInfo fields are native
            // buffers, which this method must free once the call returns.
            JWEEcdhESParam param = InteropHelper.ToJWEEcdhESParam(partyUInfo, partyVInfo);
            int ret;
            IntPtr outEncode;
            int outEncodeLen;

            ret = Interop.WeltanoPKIMsgJWTEncryptByCert(
                hJWT,
                cekAlgo,
                cert.Handle,
                kekAlgo,
                ref param,
                certIdType,
                out outEncode,
                out outEncodeLen);

            // Both party buffers are released right after the call and before the status check, so
            // they are freed on the failure path as well as on success.
            Interop.WeltanoPKICryptoFreeMemory(param.partyUInfo);
            Interop.WeltanoPKICryptoFreeMemory(param.partyVInfo);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTEncryptByCert fail");
            }

            try
            {
                byte[] bEncode = GetByteArray(outEncode, outEncodeLen);
                UTF8Encoding outenc = new UTF8Encoding();
                return outenc.GetString(bEncode);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }

        /// <summary>
        /// Encrypts the JWT with a caller-supplied key and no key-derivation parameters
        /// (IntPtr.Zero), returning the encoded text. key.Length is read directly, so key must not
        /// be null.
        /// </summary>
        internal static string WeltanoPKIMsgJWTEncryptByKey(
            IntPtr hJWT,
            int cekAlgo,
            int kekAlgo,
            byte[] key)
        {
            int ret;
            IntPtr outEncode;
            int outEncodeLen;

            ret = Interop.WeltanoPKIMsgJWTEncryptByKey(
                hJWT,
                cekAlgo,
                kekAlgo,
                IntPtr.Zero,
                key,
                key.Length,
                out outEncode,
                out outEncodeLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTEncryptByKey fail");
            }

            try
            {
                byte[] bEncode = GetByteArray(outEncode, outEncodeLen);
                UTF8Encoding outenc = new UTF8Encoding();
                return outenc.GetString(bEncode);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }

        /// <summary>
        /// Password-based variant: the salt and iteration count are converted into a PBKDF2
        /// parameter block that is passed by reference to the native call.
        /// </summary>
        internal static string WeltanoPKIMsgJWTEncryptByKey(
            IntPtr hJWT,
            int cekAlgo,
            int kekAlgo,
            byte[] key,
            byte[] salt,
            int iterCount)
        {
            int ret;
            IntPtr outEncode;
            int outEncodeLen;

            PKCS5PBKDFParam param = InteropHelper.ToJWEPbes2Param(salt, iterCount);
            ret = Interop.WeltanoPKIMsgJWTEncryptByKey(
                hJWT,
                cekAlgo,
                kekAlgo,
                ref param,
                key,
                key.Length,
                out outEncode,
                out outEncodeLen);

            // The native salt copy made by ToJWEPbes2Param is freed before the status check, so it
            // is released on both success and failure.
            Interop.WeltanoPKICryptoFreeMemory(param.salt);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTEncryptByKey fail");
            }

            try
            {
                byte[] bEncode = GetByteArray(outEncode, outEncodeLen);
                UTF8Encoding outenc = new UTF8Encoding();
                return outenc.GetString(bEncode);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }

        /// <summary>
        /// Returns the JWT header as a Json object. A status of -7 yields a new empty object
        /// instead of an exception, so callers can treat it like a header with no fields.
        /// </summary>
        internal static Json WeltanoPKIMsgJWTGetHeader(IntPtr hJWT)
        {
            int ret;
            IntPtr outHeader;
            int outHeaderLen;

            ret = Interop.WeltanoPKIMsgJWTGetHeader(hJWT, out outHeader, out outHeaderLen);

            if (ret == -7)
            {
                return Json.NewObject();
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTGetHeader fail");
            }

            try
            {
                // GetHeaderJson parses the native buffer, and the finally block frees that buffer
                // even if parsing throws.
                return GetHeaderJson(outHeader, outHeaderLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outHeader);
            }
        }

        /// <summary>
        /// Returns the JWT claims, parsed from their encoded form by the same GetHeaderJson helper
        /// used for the header. Unlike the header getter, every status other than 1, including -7,
        /// throws.
        /// </summary>
        internal static Json WeltanoPKIMsgJWTGetClaims(IntPtr hJWT)
        {
            int ret;
            IntPtr outEncode;
            int outEncodeLen;

            ret = Interop.WeltanoPKIMsgJWTGetClaimsEncode(hJWT, out outEncode, out outEncodeLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTGetClaimsEncode fail");
            }

            try
            {
                return GetHeaderJson(outEncode, outEncodeLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }

        /// <summary>
        /// Looks up one claim by name and returns its value as a string, or null when the native
        /// layer reports -7.
        /// </summary>
        internal static string WeltanoPKIMsgJWTGetClaimValue(
            IntPtr hJWT,
            string name)
        {
            byte[] bName = InteropHelper.Utf8Encode(name);
            int ret;
            IntPtr outValue;

            // No length comes back for the value, so GetUtf8String alone decides how much of the
            // buffer is read.
            ret = Interop.WeltanoPKIMsgJWTGetClaimValue(hJWT, bName, out outValue);

            if (ret == -7)
            {
                return null;
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTGetClaimValue fail");
            }

            try
            {
                return GetUtf8String(outValue);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outValue);
            }
        }

        /// <summary>
        /// Returns the serialized JWT as text, copying the native bytes first and then decoding
        /// them as UTF-8.
        /// </summary>
        internal static string WeltanoPKIMsgJWTGetEncode(IntPtr hJWT)
        {
            int ret;
            IntPtr outEncode;
            int outEncodeLen;

            ret = Interop.WeltanoPKIMsgJWTGetEncode(hJWT, out outEncode, out outEncodeLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgJWTGetEncode fail");
            }

            try
            {
                byte[] jwtEncode = GetByteArray(outEncode, outEncodeLen);
                UTF8Encoding outenc = new UTF8Encoding();
                return outenc.GetString(jwtEncode);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }
        #endregion

        #region WeltanoPKIConfig

        /// <summary>
        /// Sets the global certificate-selection policy from a string, throwing on any status other
        /// than 1.
        /// </summary>
        internal static void WeltanoPKIConfigSetSelectCertPolicy(string policy)
        {
            byte[] bPolicy = InteropHelper.Utf8Encode(policy);
            int ret = Interop.WeltanoPKIConfigSetSelectCertPolicy(bPolicy);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIConfigSetSelectCertPolicy fail");
            }
        }

        /// <summary>
        /// Reads the current selection policy. Here a zero pointer is an error, with the code taken
        /// from Util.GetLastError; the filter-condition getter instead returns null for a zero
        /// pointer.
        /// </summary>
        internal static string WeltanoPKIConfigGetSelectCertPolicy()
        {
            IntPtr outPolicy = Interop.WeltanoPKIConfigGetSelectCertPolicy();

            if (outPolicy == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIConfigGetSelectCertPolicy fail");
            }

            try
            {
                return GetUtf8String(outPolicy);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outPolicy);
            }
        }

        /// <summary>
        /// Sets or clears the certificate filter condition. A null condition is passed as
        /// IntPtr.Zero, so the native side gets no condition at all rather than an empty string.
        /// </summary>
        internal static void WeltanoPKIConfigSetFilterCertCondition(string condition)
        {
            int ret;
            if (condition == null)
            {
                ret = Interop.WeltanoPKIConfigSetFilterCertCondition(IntPtr.Zero);
            }
            else
            {
                byte[] bCondition = InteropHelper.Utf8Encode(condition);
                ret = Interop.WeltanoPKIConfigSetFilterCertCondition(bCondition);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIConfigSetFilterCertCondition fail");
            }
        }

        /// <summary>
        /// Returns null when the native getter returns a zero pointer, the counterpart of passing
        /// null to the setter.
        /// </summary>
        internal static string WeltanoPKIConfigGetFilterCertCondition()
        {
            IntPtr outCondition = Interop.WeltanoPKIConfigGetFilterCertCondition();

            if (outCondition == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return GetUtf8String(outCondition);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outCondition);
            }
        }

        /// <summary>
        /// Asks the native layer which signature algorithm to use for the certificate and returns
        /// its id. For id 22 the native parameter block is decoded into a PSSParam placed in param.
        /// For any other id, param stays null.
        /// </summary>
        internal static int WeltanoPKIConfigGetSignAlgo(
            Certificate cert,
            out object param)
        {
            param = null;
            int outSignAlgo;
            IntPtr outParam;

            outSignAlgo = Interop.WeltanoPKIConfigGetSignAlgo(cert.Handle, out outParam);
            // -1 is this call's failure value, and the actual error code is fetched from
            // Util.GetLastError.
            if (outSignAlgo == -1)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIConfigGetSignAlgo fail");
            }

            if (outSignAlgo == 22)
            {
                // The block is read as three 32-bit ints in the order mgfalgo, saltlen, hashalgo,
                // at byte offsets 0, 4 and 8. These reads must match the native layout exactly.
                PSSParam pssParam = new PSSParam();
                pssParam.mgfalgo = Marshal.ReadInt32(outParam);
                pssParam.saltlen = Marshal.ReadInt32(outParam, 4);
                pssParam.hashalgo = Marshal.ReadInt32(outParam, 8);
                param = pssParam;
            }

            // The parameter block is freed after its values have been copied out, and only when
            // one was returned.
            if (outParam != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(outParam);
            }

            return outSignAlgo;
        }

        /// <summary>
        /// Sets the signature algorithm id to use for a public key type given as a string; any
        /// status other than 1 throws.
        /// </summary>
        internal static void WeltanoPKIConfigSetSignAlgo(string publicKeyType, int algo)
        {
            int ret;
            byte[] bPublicKeyType = InteropHelper.Utf8Encode(publicKeyType);

            ret = Interop.WeltanoPKIConfigSetSignAlgo(bPublicKeyType, algo);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIConfigSetSignAlgo fail");
            }
        }

        /// <summary>
        /// Returns the public-key encryption algorithm id chosen for the certificate. For id 32 the
        /// native OAEP block is converted into an RSAPkcs1Oaep object in param. Other ids leave
        /// param null and only free any block that was returned.
        /// </summary>
        internal static int WeltanoPKIConfigGetPublicKeyEncryptAlgo(
            Certificate cert,
            out object param)
        {
            param = null;
            int outEncryptAlgo;
            IntPtr outParam;

            outEncryptAlgo = Interop.WeltanoPKIConfigGetPublicKeyEncryptAlgo(cert.Handle, out outParam);
            if (outEncryptAlgo == -1)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIConfigGetPublicKeyEncryptAlgo fail");
            }

            if (outEncryptAlgo == 32)
            {
                // Layout read here: hashalgo at offset 0, mgfalgo at 4, the label pointer at 8,
                // then labellen right after that pointer. In a 64-bit process labellen is at 8 + 8
                // = 16; in a 32-bit process it is at 8 + 4 = 12.
                OAEPParam oaepParam = new OAEPParam();
                oaepParam.hashalgo = Marshal.ReadInt32(outParam);
                oaepParam.mgfalgo = Marshal.ReadInt32(outParam, 4);
                oaepParam.label = Marshal.ReadIntPtr(outParam, 8);
                oaepParam.labellen = Marshal.ReadInt32(outParam, 8 + Marshal.SizeOf(typeof(IntPtr)));
                // This OAEPParam assignment is overwritten by the RSAPkcs1Oaep below; the struct
                // only stages the raw fields.
                param = oaepParam;

                RSAPkcs1Oaep oaep = new RSAPkcs1Oaep();
                oaep.hashAlgo = oaepParam.hashalgo;
                oaep.mgfAlgo = oaepParam.mgfalgo;

                // A zero label length yields an empty array rather than null, so callers can
                // always read oaep.label.Length.
                if (oaepParam.labellen == 0)
                {
                    oaep.label = new byte[0];
                }
                else
                {
                    oaep.label = GetByteArray(oaepParam.label, oaepParam.labellen);
                }

                // The label is a separate native buffer referenced from the block, so it is freed
                // on its own before the block itself.
                Interop.WeltanoPKICryptoFreeMemory(oaepParam.label);
                Interop.WeltanoPKICryptoFreeMemory(outParam);

                param = oaep;
            }
            else if (outParam != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(outParam);
            }

            return outEncryptAlgo;
        }

        /// <summary>
        /// Sets the public-key encryption algorithm id for a key type string; any status other than
        /// 1 throws.
        /// </summary>
        internal static void WeltanoPKIConfigSetPublicKeyEncryptAlgo(string publicKeyType, int algo)
        {
            int ret;
            byte[] bPublicKeyType = InteropHelper.Utf8Encode(publicKeyType);

            ret = Interop.WeltanoPKIConfigSetPublicKeyEncryptAlgo(bPublicKeyType, algo);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIConfigSetPublicKeyEncryptAlgo fail");
            }
        }

        /// <summary>
        /// Replaces the global configuration with the given string in its Utf8Encode byte form.
        /// </summary>
        internal static void WeltanoPKIConfigSetConfig(string config)
        {
            byte[] bConfig = InteropHelper.Utf8Encode(config);
            int ret = Interop.WeltanoPKIConfigSetConfig(bConfig);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIConfigSetConfig fail");
            }
        }

        /// <summary>
        /// Returns the current global configuration text. A zero pointer is an error, reported with
        /// the code from Util.GetLastError.
        /// </summary>
        internal static string WeltanoPKIConfigGetConfig()
        {
            IntPtr outConfig = Interop.WeltanoPKIConfigGetConfig();

            if (outConfig == IntPtr.Zero)
            {
                throw new PkiException(Util.GetLastError(), "WeltanoPKIConfigGetConfig fail");
            }

            try
            {
                return GetUtf8String(outConfig);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outConfig);
            }
        }

        #endregion

        #region WeltanoPKIApp

        /// <summary>
        /// Encrypts length bytes of clearText starting at offset with the certificate and returns a
        /// managed copy of the ciphertext.
        /// </summary>
        internal static byte[] WeltanoPKIAppCertEncrypt(
            Certificate cert,
            byte[] clearText,
            int offset,
            int length)
        {
            int ret;
            IntPtr outEncrypt;
            int outEncryptLen;

            // With offset 0 the array goes to native code as it is, and length bounds how much of
            // it is used. Otherwise the slice is copied first: offset 3 and length 5 over a
            // 10-byte array copy bytes 3 to 7 into a new 5-byte array. Array.Copy throws if offset
            // plus length runs past the array.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppCertEncrypt(cert.Handle, clearText, length, out outEncrypt, out outEncryptLen);
            }
            else
            {
                byte[] tmpClearText = new byte[length];
                Array.Copy(clearText, offset, tmpClearText, 0, length);
                ret = Interop.WeltanoPKIAppCertEncrypt(cert.Handle, tmpClearText, length, out outEncrypt, out outEncryptLen);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppCertEncrypt Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(outEncrypt, outEncryptLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outEncrypt);
            }
        }

        /// <summary>
        /// Decrypts length bytes of cipherText at offset with the certificate and returns a managed
        /// copy of the native output.
        /// </summary>
        internal static byte[] WeltanoPKIAppCertDecrypt(
            Certificate cert,
            byte[] cipherText,
            int offset,
            int length)
        {
            int ret;
            IntPtr outCert;
            int outCertLen;

            // Same slicing rule as the encrypt method: a nonzero offset copies the slice into a
            // temporary array before the call.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppCertDecrypt(cert.Handle, cipherText, length, out outCert, out outCertLen);
            }
            else
            {
                byte[] tmpCipherText = new byte[length];
                Array.Copy(cipherText, offset, tmpCipherText, 0, length);
                ret = Interop.WeltanoPKIAppCertDecrypt(cert.Handle, tmpCipherText, length, out outCert, out outCertLen);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppCertDecrypt Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(outCert, outCertLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outCert);
            }
        }

        /// <summary>
        /// Signs length bytes of tbs at offset with the certificate and returns the signature
        /// bytes.
        /// </summary>
        internal static byte[] WeltanoPKIAppSign(
            Certificate cert,
            byte[] tbs,
            int offset,
            int length)
        {
            int ret;
            IntPtr outSign;
            int outSignLen;

            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppSign(cert.Handle, tbs, length, out outSign, out outSignLen);
            }
            else
            {
                byte[] tempTBS = new byte[length];
                Array.Copy(tbs, offset, tempTBS, 0, length);
                ret = Interop.WeltanoPKIAppSign(cert.Handle, tempTBS, length, out outSign, out outSignLen);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppSign Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(outSign, outSignLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outSign);
            }
        }


        /// <summary>
        /// Builds an enveloped message for the certificate over the given slice and returns its
        /// encoded bytes. The native call also yields an enveloped-data handle, which is not handed
        /// to the caller.
        /// </summary>
        internal static byte[] WeltanoPKIAppEnvelopedDataEncrypt(
            Certificate cert,
            byte[] clearText,
            int offset,
            int length)
        {
            int ret;
            IntPtr outData;
            int outDataLen;
            IntPtr outEnvelopedData;

            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppEnvelopedDataEncrypt(cert.Handle, clearText, length, out outData, out outDataLen, out outEnvelopedData);
            }
            else
            {
                byte[] tempText = new byte[length];
                Array.Copy(clearText, offset, tempText, 0, length);
                ret = Interop.WeltanoPKIAppEnvelopedDataEncrypt(cert.Handle, tempText, length, out outData, out outDataLen, out outEnvelopedData);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppEnvelopedDataEncrypt Fail");
            }

            // The enveloped-data handle is released once the call has succeeded, since only the
            // encoded output in outData is kept.
            Interop.WeltanoPKIMsgFreeEnvelopedData(outEnvelopedData);

            try 
            {
                byte[] bytes = GetByteArray(outData, outDataLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        /// <summary>
        /// Decrypts an enveloped message from the slice and returns the recovered bytes. The
        /// enveloped-data handle from the native call is passed out through hEnvelopedData, so
        /// releasing it is left to the caller.
        /// </summary>
        internal static byte[] WeltanoPKIAppEnvelopedDataDecrypt(
            byte[] cipherText,
            int offset,
            int length,
            out IntPtr hEnvelopedData)
        {
            int ret;
            IntPtr outData;
            int outDataLen;
            
            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppEnvelopedDataDecrypt(cipherText, length, out outData, out outDataLen, out hEnvelopedData);
            }
            else
            {
                byte[] tempText = new byte[length];
                Array.Copy(cipherText, offset, tempText, 0, length);
                ret = Interop.WeltanoPKIAppEnvelopedDataDecrypt(tempText, length, out outData, out outDataLen, out hEnvelopedData);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppEnvelopedDataEncrypt Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(outData, outDataLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }


        /// <summary>
        /// Creates a signed message over the slice with the certificate and returns its encoding.
        /// detached is sent to native code as 1 or 0. The native signed-data handle is released
        /// here rather than handed out.
        /// </summary>
        internal static byte[] WeltanoPKIAppSignedDataSign(
            Certificate cert,
            bool detached,
            byte[] tbs,
            int offset,
            int length)
        {
            int ret;
            IntPtr outSd;
            int outSdLen;
            IntPtr outSignedData;

            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppSignedDataSign(cert.Handle, detached ? 1 : 0, tbs, length, out outSd, out outSdLen, out outSignedData);
            }
            else
            {
                byte[] tempTBS = new byte[length];
                Array.Copy(tbs, offset, tempTBS, 0, length);
                ret = Interop.WeltanoPKIAppSignedDataSign(cert.Handle, detached ? 1 : 0, tempTBS, length, out outSd, out outSdLen, out outSignedData);
            }

            Interop.WeltanoPKIMsgFreeSignedData(outSignedData);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIMsgFreeSignedData Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(outSd, outSdLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outSd);
            }
        }


        /// <summary>
        /// Requests a timestamp token for the slice and returns the response bytes. The native
        /// timestamp handle is passed out through hTimeStamp for the caller to use and release.
        /// </summary>
        internal static byte[] WeltanoPKIAppTimeStampGetToken(
            byte[] data,
            int offset,
            int length,
            out IntPtr hTimeStamp)
        {
            int ret;
            IntPtr oResp;
            int oRespLen;

            if (offset == 0)
            {
                ret = Interop.WeltanoPKIAppTimeStampGetToken(data, length, out oResp, out oRespLen, out hTimeStamp);
            }
            else
            {
                byte[] tempData = new byte[length];
                Array.Copy(data, offset, tempData, 0, length);
                ret = Interop.WeltanoPKIAppTimeStampGetToken(tempData, length, out oResp, out oRespLen, out hTimeStamp);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppTimeStampGetToken Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(oResp, oRespLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(oResp);
            }
        }

        /// <summary>
        /// Attaches a timestamp to the signed data behind hSignedData and returns a managed copy of
        /// the resulting encoded message.
        /// </summary>
        internal static byte[] WeltanoPKIAppSignedDataAttachTimeStamp(
            IntPtr hSignedData)
        {
            IntPtr outSignedData;
            int outSignedDataLen;

            int ret = Interop.WeltanoPKIAppSignedDataAttachTimeStamp(hSignedData, out outSignedData, out outSignedDataLen);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppSignedDataAttachTimeStamp Fail");
            }

            try
            {
                byte[] bytes = GetByteArray(outSignedData, outSignedDataLen);
                return bytes;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outSignedData);
            }
        }

        /// <summary>
        /// Looks up a user certificate of the given type, optionally narrowed by a condition
        /// string; a null condition is passed as IntPtr.Zero. A zero result returns null instead of
        /// throwing, so finding no certificate is not an error here.
        /// </summary>
        internal static Certificate WeltanoPKIAppGetUserCert(
            int type,
            string condition)
        {
            IntPtr outCert;

            if (condition == null)
            {
                outCert = Interop.WeltanoPKIAppGetUserCert(type, IntPtr.Zero);
            }
            else
            {
                byte[] bCondition = InteropHelper.Utf8Encode(condition);
                outCert = Interop.WeltanoPKIAppGetUserCert(type, bCondition);
            }

            if (outCert == IntPtr.Zero)
            {
                return null;
            }

            // The Certificate wraps the native handle returned by the lookup.
            return new Certificate(outCert);
        }

        /// <summary>
        /// Opens the key pair of the certificate behind the raw handle with the password and wraps
        /// the resulting handle in a KeyPair.
        /// </summary>
        internal static KeyPair WeltanoPKIAppCertGetKeypair(IntPtr cert, string pwd)
        {
            byte[] bPwd = InteropHelper.Utf8Encode(pwd);
            int ret;
            IntPtr outKeypair;

            ret = Interop.WeltanoPKIAppCertGetKeypair(cert, bPwd, out outKeypair);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppCertGetKeypair Fail");
            }

            return new KeyPair(outKeypair);
        }

        /// <summary>
        /// Reads a string-valued certificate extension by OID. When the native call returns zero,
        /// the code from Util.GetLastError decides the outcome: -7 returns null and any other code
        /// throws.
        /// </summary>
        internal static string WeltanoPKIAppCertGetStringExtension(
            IntPtr cert,
            string extOid)
        {
            byte[] bOid = InteropHelper.Utf8Encode(extOid);
            IntPtr outValue = Interop.WeltanoPKIAppCertGetStringExtension(cert, bOid);
            if (outValue == IntPtr.Zero)
            {
                int err = Util.GetLastError();
                if (err == -7)
                {
                    return null;
                }
                throw new PkiException(err, "WeltanoPKIAppCertGetStringExtension Fail");
            }

            try
            {
                return GetUtf8String(outValue);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outValue);
            }
        }

        /// <summary>
        /// Returns the native library's version text; a zero pointer throws with the last error
        /// code.
        /// </summary>
        internal static string WeltanoPKIAppGetVersionInfo()
        {
            IntPtr outInfo = Interop.WeltanoPKIAppGetVersionInfo();

            if (outInfo == IntPtr.Zero)
            {
                int err = Util.GetLastError();
                throw new PkiException(err, "WeltanoPKIAppGetVersionInfo Fail");
            }

            try
            {
                return GetUtf8String(outInfo);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outInfo);
            }
        }
        #endregion

        #region WeltanoPKIAppDevice
        /// <summary>
        /// Returns all device ids. The native result is an array of outDeviceIdLen pointers, each
        /// pointing to a separate string.
        /// </summary>
        internal static string[] WeltanoPKIAppDeviceGetDeviceId()
        {
            int ret;
            IntPtr outDeviceId;
            int outDeviceIdLen;

            ret = Interop.WeltanoPKIAppDeviceGetDeviceId(out outDeviceId, out outDeviceIdLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKIAppDeviceGetDeviceId Fail");
            }

            int rv;
            IntPtr item;
            string[] deviceList;

            try
            {
                // The array is sized from the native count, so a count of zero returns an empty
                // array and frees only the pointer array.
                deviceList = new string[outDeviceIdLen];

                // Entry i is at byte offset i times the pointer size: with three ids in a 64-bit
                // process, the pointers are read at 0, 8 and 16.
                for (int i = 0; i < outDeviceIdLen; i++)
                {
                    rv = i * Marshal.SizeOf(typeof(IntPtr));
                    item = Marshal.ReadIntPtr(outDeviceId, rv);
                    deviceList[i] = GetUtf8String(item);
                }

                return deviceList;
            }
            finally
            {
                // Each string is freed first and then the pointer array, because the strings are
                // reached through the array. This cleanup also runs if decoding an entry throws
                // partway through the loop.
                for (int k = 0; k < outDeviceIdLen; k++)
                {
                    rv = k * Marshal.SizeOf(typeof(IntPtr));
                    item = Marshal.ReadIntPtr(outDeviceId, rv);
                    Interop.WeltanoPKICryptoFreeMemory(item);
                }
                Interop.WeltanoPKICryptoFreeMemory(outDeviceId);
            }
        }

        /// <summary>
        /// Checks a device password and returns the native result directly instead of throwing.
        /// retryNum holds whatever the native call writes, so callers interpret the return value
        /// themselves.
        /// </summary>
        internal static int WeltanoPKIAppDeviceVerifyPwd(
            string id,
            string pwd,
            out int retryNum)
        {
            byte[] bPwd = InteropHelper.Utf8Encode(pwd);
            byte[] bId = InteropHelper.Utf8Encode(id);

            return Interop.WeltanoPKIAppDeviceVerifyPwd(bId, bPwd, out retryNum);
        }

        #endregion

        #region WeltanoPKICert
        /// <summary>
        /// Sets the certificate selection configuration string; any status other than 1 throws.
        /// </summary>
        internal static void WeltanoPKICertSetSelectCertConfig(string config)
        {
            int ret;
            byte[] bConfig = InteropHelper.Utf8Encode(config);
            ret = Interop.WeltanoPKICertSetSelectCertConfig(bConfig);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICertSetSelectCertConfig Fail");
            }
        }
        #endregion

        #region WeltanoPKICrypto

        /// <summary>
        /// Returns the certificate selection configuration, or null when the native getter returns
        /// a zero pointer.
        /// </summary>
        internal static string WeltanoPKICertGetSelectCertConfig()
        {
            IntPtr outConfig = Interop.WeltanoPKICertGetSelectCertConfig();

            if (outConfig == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return GetUtf8String(outConfig);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outConfig);
            }
        }

        /// <summary>
        /// Returns the raw handles of the timestamp authority certificates. The caller takes
        /// ownership of each handle; only the pointer array that lists them is freed here.
        /// </summary>
        internal static IntPtr[] WeltanoPKICryptoGetTSACerts()
        {
            int ret;
            IntPtr outCerts;
            int outCertsCount;

            ret = Interop.WeltanoPKICryptoGetTSACerts(out outCerts, out outCertsCount);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoGetTSACerts Fail");
            }

            try
            {
                int rv;
                IntPtr[] certs;
                IntPtr certature;

                // If filling the managed array throws, every certificate handle is freed with
                // WeltanoPKICertFreeCert before rethrowing, so no handle is left behind when the
                // caller never receives them.
                try
                {
                    certs = new IntPtr[outCertsCount];

                    for (int i = 0; i < outCertsCount; i++)
                    {
                        rv = i * Marshal.SizeOf(typeof(IntPtr));
                        certs[i] = Marshal.ReadIntPtr(outCerts, rv);
                    }

                    return certs;
                }
                catch (Exception)
                {
                    for (int i = 0; i < outCertsCount; i++)
                    {
                        rv = i * Marshal.SizeOf(typeof(IntPtr));
                        certature = Marshal.ReadIntPtr(outCerts, rv);
                        Interop.WeltanoPKICertFreeCert(certature);
                    }
                    throw;
                }
            }
            finally
            {
                // The pointer array is freed on both paths; on success the handles it listed live
                // on in the returned array.
                Interop.WeltanoPKICryptoFreeMemory(outCerts);
            }
        }

        /// <summary>
        /// Converts a Json value to DER: the Json is serialized with Encode, turned into UTF-8
        /// bytes, handed to the native converter, and the converter's output is copied back.
        /// </summary>
        internal static byte[] WeltanoPKIJson2Der(Json json)
        {
            int ret;
            IntPtr outDer;
            int outDerLen;
            // Encode and the byte conversion run before any native memory exists, so a failure
            // there needs no cleanup.
            string str = json.Encode();
            UTF8Encoding outenc = new UTF8Encoding();
            byte[] bStr = outenc.GetBytes(str);

            ret = Interop.WeltanoPKIJson2Der(bStr, bStr.Length, out outDer, out outDerLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoGetTSACerts Fail");
            }

            try
            {
                return GetByteArray(outDer, outDerLen);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outDer);
            }
        }

        /// <summary>
        /// Parses DER bytes from the given slice into a Json value. Native code produces JSON text,
        /// which is decoded as UTF-8 and parsed with Json.Parse.
        /// </summary>
        internal static Json WeltanoPKIDer2Json(byte[] der, int offset, int length)
        {
            int ret;
            IntPtr outJson;
            int outJsonLen;

            if (offset == 0)
            {
                ret = Interop.WeltanoPKIDer2Json(der, length, out outJson, out outJsonLen);
            }
            else
            {
                byte[] bufDer = new byte[length];
                Array.Copy(der, offset, bufDer, 0, length);
                ret = Interop.WeltanoPKIDer2Json(bufDer, length, out outJson, out outJsonLen);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoGetTSACerts Fail");
            }

            try
            {
                // Json.Parse runs inside the try, so the native buffer is still freed if the text
                // does not parse.
                byte[] json = GetByteArray(outJson, outJsonLen);
                UTF8Encoding outenc = new UTF8Encoding();
                return Json.Parse(outenc.GetString(json));
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outJson);
            }
        }

        /// <summary>
        /// Looks up the native message text for errorCode and frees the native string after
        /// decoding it.
        /// </summary>
        internal static string WeltanoPKIGetErrorMsg(
            int errorCode)
        {
            IntPtr outMsg = Interop.WeltanoPKIGetErrorMsg(errorCode);

            try
            {
                return GetUtf8String(outMsg);
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outMsg);
            }
        }

        #endregion

        #region WeltanoPKIAppSm9
        /// <summary>
        /// Exports the public part of the SM9 master key behind the handle as bytes.
        /// </summary>
        internal static byte[] weltano_sm9_masterkey_export_publickey(IntPtr key)
        {
            int ret;
            IntPtr outPublickey;
            int outPublickeyLen;

            ret = Interop.weltano_sm9_masterkey_export_publickey(key, out outPublickey, out outPublickeyLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_masterkey_export_publickey Fail");
            }

            try
            {
                byte[] publickey = GetByteArray(outPublickey, outPublickeyLen);
                return publickey;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outPublickey);
            }
        }

        /// <summary>
        /// Exports the whole SM9 master key pair behind the handle as bytes.
        /// </summary>
        internal static byte[] weltano_sm9_masterkey_export_keypair(IntPtr key)
        {
            int ret;
            IntPtr outKeypair;
            int outKeypairLen;

            ret = Interop.weltano_sm9_masterkey_export_keypair(key, out outKeypair, out outKeypairLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_masterkey_export_keypair Fail");
            }

            try
            {
                byte[] keypair = GetByteArray(outKeypair, outKeypairLen);
                return keypair;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outKeypair);
            }
        }

        /// <summary>
        /// Imports an SM9 master public key from the slice and wraps the new handle in an
        /// SM9MasterKey.
        /// </summary>
        internal static SM9MasterKey weltano_sm9_masterkey_import_publickey(byte[] data, int offset, int length)
        {
            IntPtr sm9MasterKey;

            if (offset == 0)
            {
                sm9MasterKey = Interop.weltano_sm9_masterkey_import_publickey(data, length);
            }
            else
            {
                byte[] publickey = new byte[length];
                Array.Copy(data, offset, publickey, 0, length);
                sm9MasterKey = Interop.weltano_sm9_masterkey_import_publickey(publickey, length);
            }

            // This call reports failure only through a zero handle, so the exception carries code
            // 0.
            if (sm9MasterKey == IntPtr.Zero)
            {
                throw new PkiException(0, "weltano_sm9_masterkey_import_publickey Fail");
            }

            // If the wrapper constructor throws, the handle is freed with
            // weltano_sm9_masterkey_free before rethrowing. Once the constructor succeeds, the
            // wrapper holds the handle.
            try
            {
                return new SM9MasterKey(sm9MasterKey);
            }
            catch (Exception)
            {
                Interop.weltano_sm9_masterkey_free(sm9MasterKey);
                throw;
            }
        }

        /// <summary>
        /// Imports a full SM9 master key pair from the slice. Failure reporting and cleanup follow
        /// the public-key import above.
        /// </summary>
        internal static SM9MasterKey weltano_sm9_masterkey_import_keypair(byte[] data, int offset, int length)
        {
            IntPtr sm9MasterKey;

            if (offset == 0)
            {
                sm9MasterKey = Interop.weltano_sm9_masterkey_import_keypair(data, length);
            }
            else
            {
                byte[] keypair = new byte[length];
                Array.Copy(data, offset, keypair, 0, length);
                sm9MasterKey = Interop.weltano_sm9_masterkey_import_keypair(keypair, length);
            }

            if (sm9MasterKey == IntPtr.Zero)
            {
                throw new PkiException(0, "weltano_sm9_masterkey_import_keypair Fail");
            }

            try
            {
                return new SM9MasterKey(sm9MasterKey);
            }
            catch (Exception)
            {
                Interop.weltano_sm9_masterkey_free(sm9MasterKey);
                throw;
            }
        }

        /// <summary>
        /// Derives a user key for id from the master key with the given hash algorithm and wraps it
        /// in an SM9UserKey. id.Length is read directly, so id must not be null.
        /// </summary>
        internal static SM9UserKey weltano_sm9_userkey_generate(IntPtr sm9MasterKey, int hashAlgo, byte[] id)
        {
            int ret;
            IntPtr outUserKey;

            ret = Interop.weltano_sm9_userkey_generate(sm9MasterKey, hashAlgo, id, id.Length, out outUserKey);

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_userkey_generate Fail");
            }

            try
            {
                return new SM9UserKey(outUserKey);
            }
            catch (Exception)
            {
                Interop.weltano_sm9_userkey_free(outUserKey);
                throw;
            }
        }

        /// <summary>
        /// Obtains a master key handle from a user key and wraps it in an SM9MasterKey. A zero
        /// handle throws with code 0, and the handle is freed here only if wrapping fails.
        /// </summary>
        internal static SM9MasterKey weltano_sm9_masterkey_getfromuserkey(IntPtr sm9UserKey)
        {
            IntPtr sm9MasterKey = Interop.weltano_sm9_masterkey_getfromuserkey(sm9UserKey);

            if ( sm9MasterKey == IntPtr.Zero )
            {
                throw new PkiException(0, "weltano_sm9_masterkey_getfromuserkey Fail");
            }

            try
            {
                return new SM9MasterKey(sm9MasterKey);
            }
            catch (Exception)
            {
                Interop.weltano_sm9_masterkey_free(sm9MasterKey);
                throw;
            }
        }

        /// <summary>
        /// Exports the SM9 user key behind the handle as bytes.
        /// </summary>
        internal static byte[] weltano_sm9_userkey_export(IntPtr key)
        {
            int ret;
            IntPtr outUserKey;
            int outUserKeyLen;

            ret = Interop.weltano_sm9_userkey_export(key, out outUserKey, out outUserKeyLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_userkey_export Fail");
            }

            try
            {
                byte[] userKey = GetByteArray(outUserKey, outUserKeyLen);
                return userKey;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outUserKey);
            }
        }

        /// <summary>
        /// Returns the identity bytes held in an SM9 user key.
        /// </summary>
        internal static byte[] weltano_sm9_userkey_getid(IntPtr key)
        {
            int ret;
            IntPtr outId;
            int outIdLen;

            ret = Interop.weltano_sm9_userkey_getid(key, out outId, out outIdLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_userkey_getid Fail");
            }

            try
            {
                byte[] id = GetByteArray(outId, outIdLen);
                return id;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outId);
            }
        }

        /// <summary>
        /// Imports an SM9 user key from the slice. A zero handle throws with code 0, and a failed
        /// wrapper construction frees the handle before rethrowing.
        /// </summary>
        internal static SM9UserKey weltano_sm9_userkey_import(byte[] data, int offset, int length)
        {
            IntPtr sm9UserKey;

            if ( offset == 0 )
            {
                sm9UserKey = Interop.weltano_sm9_userkey_import(data, length);
            }
            else
            {
                byte[] userKey = new byte[length];
                Array.Copy(data, offset, userKey, 0, length);
                sm9UserKey = Interop.weltano_sm9_userkey_import(userKey, length);
            }

            if ( sm9UserKey == IntPtr.Zero )
            {
                throw new PkiException(0, "weltano_sm9_userkey_import Fail");
            }

            try
            {
                return new SM9UserKey(sm9UserKey);
            }
            catch (Exception)
            {
                Interop.weltano_sm9_userkey_free(sm9UserKey);
                throw;
            }
        }

        /// <summary>
        /// Signs the slice with the SM9 user key using hashAlgo and returns the signature bytes. A
        /// nonzero offset copies the slice first.
        /// </summary>
        internal static byte[] weltano_sm9_sign(IntPtr userKey, int hashAlgo, byte[] data, int offset, int length)
        {
            int ret;
            IntPtr outSign;
            int outSignLen;

            if ( offset == 0 )
            {
                ret = Interop.weltano_sm9_sign(userKey, hashAlgo, data, length, out outSign, out outSignLen);
            }
            else
            {
                byte[] cdata = new byte[length];
                Array.Copy(data, offset, cdata, 0, length);
                ret = Interop.weltano_sm9_sign(userKey, hashAlgo, cdata, length, out outSign, out outSignLen);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_sign Fail");
            }

            try
            {
                byte[] outSignCopy = GetByteArray(outSign, outSignLen);
                return outSignCopy;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outSign);
            }
        }

        /// <summary>
        /// Signs the hash handle hHash with the SM9 user key instead of raw data and returns the
        /// signature bytes.
        /// </summary>
        internal static byte[] weltano_sm9_signhash(IntPtr userKey, IntPtr hHash)
        {
            int ret;
            IntPtr outSign;
            int outSignLen;

            ret = Interop.weltano_sm9_signhash(userKey, hHash, out outSign, out outSignLen);

            if (ret != 1)
            {
                throw new PkiException(ret, "weltano_sm9_signhash Fail");
            }

            try
            {
                byte[] outSignCopy = GetByteArray(outSign, outSignLen);
                return outSignCopy;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(outSign);
            }
        }

        /// <summary>
        /// Verifies sign over hHash for the identity id under the master key. Every status other
        /// than 1 returns false, so malformed input and a wrong signature look the same to the
        /// caller.
        /// </summary>
        internal static bool weltano_sm9_verifyhash(IntPtr masterKey, byte[] id, IntPtr hHash, byte[] sign)
        {
            int ret;

            ret = Interop.weltano_sm9_verifyhash(masterKey, id, id.Length, hHash, sign, sign.Length);

            if ( ret != 1 )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Verifies sign over the data slice for id, and any status other than 1 gives false. Only
        /// the data is sliced; id and sign are passed whole with their own lengths.
        /// </summary>
        internal static bool weltano_sm9_verify(IntPtr masterKey, byte[] id, int hashAlgo, byte[] data, int offset, int length, byte[] sign)
        {
            int ret;
            if (offset == 0)
            {
                ret = Interop.weltano_sm9_verify(masterKey, id, id.Length, hashAlgo, data, length, sign, sign.Length);
            }
            else
            {
                byte[] cdata = new byte[length];
                Array.Copy(data, offset, cdata, 0, length);
                ret = Interop.weltano_sm9_verify(masterKey, id, id.Length, hashAlgo, cdata, length, sign, sign.Length);
            }

            if (ret != 1)
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
