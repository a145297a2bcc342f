/*
 * Wraps native PKI entry points for CMS signed-data timestamps and revocation data, library
 * configuration, timestamp requests and responses, and JWS, JWE and JWT messages. Managed strings,
 * arrays and slices are turned into native arguments, and native output buffers are turned into
 * managed arrays, strings and Json. Most wrappers treat a native return of 1 as success and
 * otherwise throw PkiException carrying the native code, while a few map -7 to an empty result.
 * Native output memory is read into managed objects and then released through
 * WeltanoPKICryptoFreeMemory in finally blocks. The JWS and JWT signing paths share
 * ToCJwsAlgorithm to turn the managed algorithm number into a native one plus PSS parameters, and
 * ToJwsAlgorithm maps the native pair back when a decoded JWS is read.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
    internal partial class InteropHelper
    {
        // DigitalTimestamp
        internal static void WeltanoPKIMsgSignedDataDeleteUnsignedAttribute(IntPtr hSignedData, int index, string attrType)
        {
            // attrType goes to the native call as a UTF-8 byte array with no separate length,
            // unlike the JWS and JWE header setters further down; any status other than 1 becomes
            // a PkiException that keeps the native code.
            int ret;
            byte[] bAttrType = Utf8Encode(attrType);

            ret = Interop.WeltanoPKIMsgSignedDataDeleteUnsignedAttribute(hSignedData, index, bAttrType);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataDeleteUnsignedAttribute fail");
            }
        }

        /// <summary>
        /// index and hashAlgo are forwarded unchecked, so an out-of-range value shows up only as
        /// the native error code carried by the thrown PkiException.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataSetContentTimeStamp(IntPtr hSignedData, int index, int hashAlgo, string tsaUrl)
        {
            int ret;
            byte[] bTsaUrl = Utf8Encode(tsaUrl);

            ret = Interop.WeltanoPKIMsgSignedDataSetContentTimeStamp(hSignedData, index, hashAlgo, bTsaUrl);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataSetContentTimeStamp fail");
            }
        }

        /// <summary>
        /// Same calling pattern as the content timestamp above: the UTF-8 TSA URL, index and
        /// hashAlgo go straight through, and the only result is success or a PkiException.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataAttachSignatureTimeStamp(IntPtr hSignedData, int index, int hashAlgo, string tsaUrl)
        {
            int ret;
            byte[] bTsaUrl = Utf8Encode(tsaUrl);
            ret = Interop.WeltanoPKIMsgSignedDataAttachSignatureTimeStamp(hSignedData, index, hashAlgo, bTsaUrl);

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataAttachSignatureTimeStamp fail");
            }
        }

        /// <summary>
        /// tbs must be non-null because its LongLength is read before the call; that 64-bit count
        /// is what gets passed, whereas the ByHashValue variant below passes an int Length.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataAddArchiveTimeStampV3(IntPtr hSignedData, byte[] tbs, int index, int hashAlgo, string tsaUrl)
        {
            int ret;
            byte[] bTsaUrl = Utf8Encode(tsaUrl);
            ret = Interop.WeltanoPKIMsgSignedDataAddArchiveTimeStampV3(hSignedData, tbs, tbs.LongLength, index, hashAlgo, bTsaUrl);

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataAddArchiveTimeStampV3 fail");
            }
        }

        /// <summary>
        /// Takes a precomputed digest in place of the data; hashValue must be non-null since its
        /// Length is read and passed next to it.
        /// </summary>
        internal static void WeltanoPKIMsgSignedDataAddArchiveTimeStampV3ByHashValue(IntPtr hSignedData, int index, int hashAlgo, byte[] hashValue, string tsaUrl)
        {
            int ret;
            byte[] bTsaUrl = Utf8Encode(tsaUrl);
            ret = Interop.WeltanoPKIMsgSignedDataAddArchiveTimeStampV3ByHashValue(hSignedData, index, hashAlgo, hashValue, hashValue.Length, bTsaUrl);

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataAddArchiveTimeStampV3ByHashValue fail");
            }
        }

        /// <summary>
        /// The native side returns two parallel arrays: revocInfoChoices holds num pointers, each
        /// to one encoded entry, and revocInfoChoicesLen holds num 32-bit lengths. The loop copies
        /// each entry into its own managed array, and finally frees every entry pointer and then
        /// both arrays, even if a copy fails partway.
        /// </summary>
        internal static byte[][] WeltanoPKIMsgSignedDataGetRevocationInfoChoices(IntPtr hSignedData)
        {
            IntPtr revocInfoChoices = IntPtr.Zero;
            IntPtr revocInfoChoicesLen = IntPtr.Zero;
            int num;
            int ret = Interop.WeltanoPKIMsgSignedDataGetRevocationInfoChoices(hSignedData, out revocInfoChoices, out revocInfoChoicesLen, out num);
            // Status is checked before any output is read, so the out values are only used after a
            // successful call.
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataGetRevocationInfoChoices Fail");
            }

            try {
                // A zero pointer array yields null rather than an empty array; the finally block
                // still frees the lengths array if the native side returned one.
                if (revocInfoChoices == IntPtr.Zero) {
                    return null;
                }
                byte[][] revocInfoArr = new byte[num][];

                for (int i = 0; i < num; i++) {
                    // Lengths are 4-byte ints and pointers are pointer-sized, so the two arrays
                    // use different strides: with num = 3 in a 64-bit process, entry 2 reads its
                    // length at offset 8 and its pointer at offset 16.
                    int Offset = i * 4;
                    int len = Marshal.ReadInt32(revocInfoChoicesLen, Offset);

                    Offset = i * Marshal.SizeOf(typeof(IntPtr));
                    IntPtr pResponse = Marshal.ReadIntPtr(revocInfoChoices, Offset);
                    revocInfoArr[i] = new byte[len];
                    Marshal.Copy(pResponse, revocInfoArr[i], 0, len);
                }
                return revocInfoArr;
            }
            finally {
                if (revocInfoChoices != IntPtr.Zero) {
                    // Freeing walks the pointer array again with the same num and stride, so each
                    // entry buffer is released before the array that holds its pointer.
                    for (int i = 0; i < num; i++) {
                        int Offset = i * Marshal.SizeOf(typeof(IntPtr));
                        IntPtr pResponse = Marshal.ReadIntPtr(revocInfoChoices, Offset);
                        Interop.WeltanoPKICryptoFreeMemory(pResponse);
                    }
                    Interop.WeltanoPKICryptoFreeMemory(revocInfoChoices);
                }
                if (revocInfoChoicesLen != IntPtr.Zero) {
                    Interop.WeltanoPKICryptoFreeMemory(revocInfoChoicesLen);
                }
            }
        }

        // MsgSignedData
        internal static void WeltanoPKIMsgSignedDataAddRootCert(IntPtr hSignedData, Certificate rootCert)
        {
            // rootCert must be non-null; only its Handle is passed to the native call.
            int ret = Interop.WeltanoPKIMsgSignedDataAddRootCert(hSignedData, rootCert.Handle);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataAddRootCert Fail");
            }
        }

        /// <summary>
        /// Decodes an encoded attribute into a list of byte strings using the same parallel layout
        /// as the revocation reader: int lengths at a 4-byte stride, pointers at pointer-size
        /// stride, each element freed before the arrays themselves.
        /// </summary>
        internal static byte[][] WeltanoPKIMsgSignedDataDecodeAttributeForATSHashIndexV3(byte[] attrEncode)
        {
            IntPtr hashAlgArr = IntPtr.Zero;
            IntPtr hashAlgArrLen = IntPtr.Zero;
            int num;
            int ret = Interop.WeltanoPKIMsgSignedDataDecodeAttributeForATSHashIndexV3(attrEncode, attrEncode.Length, out hashAlgArr, out hashAlgArrLen, out num);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataDecodeAttributeForATSHashIndexV3 Fail");
            }

            try {
                // A zero pointer array returns null; the lengths array, if present, is still freed
                // in finally.
                if (hashAlgArr == IntPtr.Zero) {
                    return null;
                }
                byte[][] hashAlgorithm = new byte[num][];

                for (int i = 0; i < num; i++) {
                    int Offset = i * 4;
                    int len = Marshal.ReadInt32(hashAlgArrLen, Offset);

                    Offset = i * Marshal.SizeOf(typeof(IntPtr));
                    IntPtr pResponse = Marshal.ReadIntPtr(hashAlgArr, Offset);
                    hashAlgorithm[i] = new byte[len];
                    Marshal.Copy(pResponse, hashAlgorithm[i], 0, len);
                }
                return hashAlgorithm;
            }
            finally {
                if (hashAlgArr != IntPtr.Zero) {
                    for (int i = 0; i < num; i++) {
                        int Offset = i * Marshal.SizeOf(typeof(IntPtr));
                        IntPtr pResponse = Marshal.ReadIntPtr(hashAlgArr, Offset);
                        Interop.WeltanoPKICryptoFreeMemory(pResponse);
                    }
                    Interop.WeltanoPKICryptoFreeMemory(hashAlgArr);
                }
                if (hashAlgArrLen != IntPtr.Zero) {
                    Interop.WeltanoPKICryptoFreeMemory(hashAlgArrLen);
                }
            }
        }

        /// <summary>
        /// index and attrIndex are forwarded unchanged; the returned buffer is read into a managed
        /// byte array by GetByteArray and then freed in finally, so the result does not depend on
        /// the released native memory.
        /// </summary>
        internal static byte[] WeltanoPKIMsgSignedDataGetUnsignedAttributeEncode(IntPtr hSignedData,
                                                                               int index,
                                                                               int attrIndex)
        {
            IntPtr outEncode;
            int outEncodeLen;

            int ret = Interop.WeltanoPKIMsgSignedDataGetUnsignedAttributeEncode(hSignedData, index, attrIndex,
                                                                              out outEncode, out outEncodeLen);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgSignedDataGetUnsignedAttributeEncode fail");
            }

            try {
                return GetByteArray(outEncode, outEncodeLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outEncode);
            }
        }

        // Config
        internal static string WeltanoPKICertGetAllowCertType()
        {
            IntPtr outCertType;
            // A zero pointer after a successful call means no string and returns null; the check
            // sits before the try, so WeltanoPKICryptoFreeMemory is only called on a non-zero
            // pointer.
            int ret = Interop.WeltanoPKICertGetAllowCertType(out outCertType);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKICertGetAllowCertType fail");
            }

            if (outCertType == IntPtr.Zero) {
                return null;
            }
            try {
                return GetUtf8String(outCertType);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outCertType);
            }
        }

        internal static void WeltanoPKICertSetAllowCertType(string allowCertType)
        {
            int ret;
            // null selects a separate native entry point that is given a zero pointer, instead of
            // encoding an empty string; any non-null value, including "", goes through Utf8Encode
            // to the other entry point.
            if (allowCertType == null) {
                ret = Interop.WeltanoPKICertSetAllowAllCertType(IntPtr.Zero);
            }
            else {
                byte[] byteCertType = Utf8Encode(allowCertType);
                ret = Interop.WeltanoPKICertSetAllowCertType(byteCertType);
            }


            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKICertSetAllowCertType fail");
            }
        }

        // Crypto
        internal static void WeltanoPKICryptoSetInitString(int type, string initString)
        {
            int ret;
            // As with the cert type setter, null picks the entry point that takes a zero pointer,
            // and type is forwarded unchanged on both paths.
            if (initString == null) {
                ret = Interop.WeltanoPKICryptoSetNullInitString(type, IntPtr.Zero);
            }
            else {
                byte[] bInitString = Utf8Encode(initString);

                ret = Interop.WeltanoPKICryptoSetInitString(type, bInitString);
            }

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKICryptoSetInitString fail");
            }
        }

        internal static string WeltanoPKICryptoGetInitString(int type)
        {
            // This native call returns the string pointer directly, with no status code, so a zero
            // pointer is the only failure signal and maps to null rather than an exception.
            IntPtr outInitString = Interop.WeltanoPKICryptoGetInitString(type);
            if (outInitString == IntPtr.Zero) {
                return null;
            }

            try {
                return GetUtf8String(outInitString);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outInitString);
            }
        }
        
        // Timestamp
        internal static byte[] WeltanoPKIMsgTimeStampGetReqEncode(IntPtr hTimeStamp)
        {
            IntPtr outReq;
            int outReqLen;
            // The encoded request is read into a managed array, and the native buffer is freed in
            // finally whether or not that read succeeds.
            int ret = Interop.WeltanoPKIMsgTimeStampGetReqEncode(hTimeStamp, out outReq, out outReqLen);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgTimeStampGetReqEncode fail");
            }

            try {
                return GetByteArray(outReq, outReqLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outReq);
            }
        }

        /// <summary>
        /// Returns the native status and sets token only when that status is 0 or 1; any other
        /// status returns at once with token left null, so callers must check the return value
        /// before using token.
        /// </summary>
        internal static int WeltanoPKIMsgTimeStampGetTimeStampTokenFromResponse(byte[] resp, int offset, int respLen, out byte[] token)
        {
            token = null;
            IntPtr outToken;
            int outTokenLen, statusEnum;
            int ret;

            // With offset 0 the caller's array is passed as-is and the native side is given
            // respLen as the length; otherwise the slice is copied first. For offset 10 and
            // respLen 100, resp[10..109] becomes tmpResp[0..99]. Array.Copy throws if offset +
            // respLen exceeds resp.Length.
            if (offset == 0) {
                ret = Interop.WeltanoPKIMsgTimeStampGetTimeStampTokenFromResponse(resp, respLen,
                                                                                out statusEnum, out outToken, out outTokenLen);
            }
            else {
                byte[] tmpResp = new byte[respLen];
                Array.Copy(resp, offset, tmpResp, 0, respLen);
                ret = Interop.WeltanoPKIMsgTimeStampGetTimeStampTokenFromResponse(tmpResp, respLen,
                                                                                out statusEnum, out outToken, out outTokenLen);
            }

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgTimeStampGetTimeStampTokenFromResponse fail");
            }

            // A status of 2, for example, returns 2 with token null, and the token buffer is not
            // read.
            if (statusEnum != 0 && statusEnum != 1) {
                return statusEnum;
            }

            try {
                token = GetByteArray(outToken, outTokenLen);
                return statusEnum;
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outToken);
            }
        }

        internal static byte[] WeltanoPKIMsgTimeStampGetNonce(IntPtr hTimeStamp)
        {
            IntPtr outNonce;
            int outNonceLen;
            int ret = Interop.WeltanoPKIMsgTimeStampGetNonce(hTimeStamp, out outNonce, out outNonceLen);
            // -7 is treated as no nonce and returns null; it is tested before the generic failure
            // check so that this code does not become an exception.
            if (ret == -7) {
                return null;
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgTimeStampGetNonce fail");
            }

            try {
                return GetByteArray(outNonce, outNonceLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outNonce);
            }
        }

        internal static void WeltanoPKIMsgTimeStampAddReqExt(IntPtr hTimeStamp, string oid, bool critical, byte[] extValue)
        {
            int ret;
            byte[] bOid = Utf8Encode(oid);

            // critical is mapped to the native int flag 1 or 0; extValue must be non-null because
            // its Length is read, and oid is sent as UTF-8.
            ret = Interop.WeltanoPKIMsgTimeStampAddReqExt(hTimeStamp, bOid, critical? 1 : 0, extValue, extValue.Length);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgTimeStampAddReqExt fail");
            }
        }

        // JWS
        internal static void WeltanoPKIMsgJWSSetAdditionalProtectedHeader(IntPtr hJWS, string header)
        {
            int ret;
            byte[] bHeader = Utf8Encode(header);

            // The length passed is one less than the Utf8Encode array, so the last byte of that
            // array is left out of the count; every header setter in this class that uses
            // Utf8Encode passes Length - 1 the same way.
            ret = Interop.WeltanoPKIMsgJWSSetAdditionalProtectedHeader(hJWS, bHeader, bHeader.Length - 1);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSSetAdditionalProtectedHeader fail");
            }
        }

        internal static void WeltanoPKIMsgJWSSetUnprotectedHeader(IntPtr hJWS, string header)
        {
            int ret;
            byte[] bHeader = Utf8Encode(header);

            // Same Length - 1 convention as the protected header setter above.
            ret = Interop.WeltanoPKIMsgJWSSetUnprotectedHeader(hJWS, bHeader, bHeader.Length - 1);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSSetUnprotectedHeader fail");
            }
        }

        internal static void WeltanoPKIMsgJWSSetPayload(IntPtr hJWS, byte[] data, int offset, int length)
        {
            int ret;

            // With offset 0 the array is passed directly and length alone tells the native side
            // how much to read; otherwise length bytes from offset are copied into tmp first, e.g.
            // offset 4 and length 6 send data[4..9].
            if (offset == 0) {
                ret = Interop.WeltanoPKIMsgJWSSetPayload(hJWS, data, length);
            }
            else
            {
                byte[] tmp = new byte[length];
                Array.Copy(data, offset, tmp, 0, length);
                ret = Interop.WeltanoPKIMsgJWSSetPayload(hJWS, tmp, length);
            }


            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSSetPayload fail");
            }
        }
        
        /// <summary>
        /// Maps the caller's algorithm number through ToCJwsAlgorithm, which also fills sc for the
        /// PSS cases, then signs with the certificate's native handle and returns the signature
        /// bytes.
        /// </summary>
        internal static byte[] WeltanoPKIMsgJWSSign(IntPtr hJWS, Certificate cert, int algo)
        {
            int ret;
            IntPtr outSig;
            int outSigLen;
            PSSParam sc;
            // sc is zeroed first because ToCJwsAlgorithm writes it only in the three cases that
            // return 22; in all other cases it is not passed.
            sc.hashalgo = 0;
            sc.saltlen = 0;
            sc.mgfalgo = 0;
            int Algo = ToCJwsAlgorithm(algo, ref sc);

            if (Algo == -1) {
                // -9 is the code thrown for an unmapped algorithm, before any native call is made.
                throw new PkiException(-9, "bad jws sign algo");
            }
            // Only native algorithm 22 passes the PSS parameter block by reference; every other
            // algorithm passes a zero pointer. Example: algo 10 gives Algo 22 with hashalgo 16384,
            // mgfalgo 3 and saltlen 32, and all three reach the native call.
            if (Algo == 22) {
                ret = Interop.WeltanoPKIMsgJWSSign(hJWS, cert.Handle, Algo, ref sc,
                                                 out outSig,
                                                 out outSigLen);
            }
            else {
                ret = Interop.WeltanoPKIMsgJWSSign(hJWS, cert.Handle, Algo, IntPtr.Zero,
                                                 out outSig,
                                                 out outSigLen);
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSSign fail");
            }

            try {
                return GetByteArray(outSig, outSigLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outSig);
            }
        }
        /// <summary>
        /// Translates the managed JWS algorithm number into the native one. Cases 10, 11 and 12 all
        /// return 22 and are told apart only by the hash, MGF and salt-length values written into
        /// param. Algorithm 13 and any value outside 1 to 15 have no case and return -1, which each
        /// caller turns into a PkiException with code -9.
        /// </summary>
        private static int ToCJwsAlgorithm(int algo, ref PSSParam param)
        {
            switch (algo) {
                case 1:     return 524288;
                case 2:     return 655360;
                case 3:     return 786432;
                case 4:     return 4;
                case 5:     return 5;
                case 6:     return 6;
                case 7:     return 18;
                case 8:     return 19;
                case 9:     return 20;
                case 10: {
                    param.hashalgo = 16384;
                    param.mgfalgo = 3;
                    param.saltlen = 32;
                    return 22;
                }
                case 11: {
                    param.hashalgo = 20480;
                    param.mgfalgo = 4;
                    param.saltlen = 48;
                    return 22;
                }
                case 12: {
                    param.hashalgo = 24576;
                    param.mgfalgo = 5;
                    param.saltlen = 64;
                    return 22;
                }
                case 14:    return 25;
                case 15:    return 1048576;
            }
            return -1;
        }

        /// <summary>
        /// Uses the same algorithm table as signing but always passes a zero parameter pointer, so
        /// PSS values that ToCJwsAlgorithm writes into sc are not sent; key must be non-null
        /// because its Length is read.
        /// </summary>
        internal static byte[] WeltanoPKIMsgJWSMac(IntPtr hJWS, byte[] key, int algo)
        {
            int ret;
            IntPtr outSig;
            int outSigLen;
            PSSParam sc;
            sc.hashalgo = 0;
            sc.mgfalgo = 0;
            sc.saltlen = 0;
            int Algo = ToCJwsAlgorithm(algo, ref sc);

            if (Algo == -1) {
                throw new PkiException(-9, "bad jws mac algo");
            }
            ret = Interop.WeltanoPKIMsgJWSMac(hJWS, Algo, IntPtr.Zero, key, key.Length, out outSig, out outSigLen);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSMac fail");
            }

            try {
                return GetByteArray(outSig, outSigLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outSig);
            }
        }

        /// <summary>
        /// Returns the native decoder's handle directly. A nonzero offset copies length bytes
        /// starting at offset into a new array, so the native side always sees the slice starting
        /// at index 0.
        /// </summary>
        internal static IntPtr WeltanoPKIMsgJWSDecode(int type, byte[] data, int offset, int length)
        {
            if (offset == 0) {
                return Interop.WeltanoPKIMsgJWSDecode(type, data, length);
            }

            byte[] tmp = new byte[length];
            Array.Copy(data, offset, tmp, 0, length);

            return Interop.WeltanoPKIMsgJWSDecode(type, tmp, length);
        }

        internal static IntPtr WeltanoPKIMsgJWSDecode(int type, string jws)
        {
            // The string is encoded with UTF8Encoding.GetBytes and its full length is passed,
            // unlike the header setters' Length - 1 on Utf8Encode output.
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bJWS = encoding.GetBytes(jws);

            return Interop.WeltanoPKIMsgJWSDecode(type, bJWS, bJWS.Length);
        }

        internal static int WeltanoPKIMsgJWSGetAlgo(IntPtr hJWS, int index)
        {
            int type, cAlgo, ret;
            IntPtr paraList;
            // The native side reports a type plus a native algorithm. For type 1 with algorithm 22
            // it also returns a parameter block whose three 32-bit ints at offsets 0, 4 and 8 are
            // read into mgfalgo, saltlen and hashalgo, and that block is freed only on this
            // branch.
            ret = Interop.WeltanoPKIMsgJWSGetAlgo(hJWS, index, out type, out cAlgo, out paraList);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSGetAlgo fail");
            }

            PSSParam param;
            param.hashalgo = 0;
            param.mgfalgo = 0;
            param.saltlen = 0;
            if (type == 1 && cAlgo == 22) {
                param.mgfalgo = Marshal.ReadInt32(paraList);
                param.saltlen = Marshal.ReadInt32(paraList, 4);
                param.hashalgo = Marshal.ReadInt32(paraList, 8);
                Interop.WeltanoPKICryptoFreeMemory(paraList);
            }


            // An unmatched pair comes back as -1 and is returned to the caller, not thrown.
            return ToJwsAlgorithm(type, cAlgo, param);
        }

        /// <summary>
        /// Inverts ToCJwsAlgorithm, with type choosing the table: type 1 covers native values 4, 5,
        /// 6, 18, 19, 20, 22 and 25, and any other type covers 524288, 655360, 786432 and 1048576.
        /// For 22 the three parameters must match one of the exact sets ToCJwsAlgorithm writes;
        /// hash 20480, MGF 4 and salt 48 give 11, but hash 20480 with salt 32 gives -1.
        /// </summary>
        private static int ToJwsAlgorithm(int type, int cAlgo, PSSParam param)
        {
            if (type == 1) {
                switch (cAlgo) {
                    case 4:     return 4;
                    case 5:     return 5;
                    case 6:     return 6;
                    case 22: {
                        if (param.hashalgo == 16384 && param.mgfalgo == 3 && param.saltlen == 32) {
                            return 10;
                        }
                        if (param.hashalgo == 20480 && param.mgfalgo == 4 && param.saltlen == 48) {
                            return 11;
                        }
                        if (param.hashalgo == 24576 && param.mgfalgo == 5 && param.saltlen == 64) {
                            return 12;
                        }
                        return -1;
                    }
                    case 18:    return 7;
                    case 19:    return 8;
                    case 20:    return 9;
                    case 25:    return 14;
                }
                return -1;
            }

            switch (cAlgo) {
                case 524288:    return 1;
                case 655360:    return 2;
                case 786432:    return 3;
                case 1048576:   return 15;
            }

            return -1;
        }

        internal static Json WeltanoPKIMsgJWSGetProtectedHeader(IntPtr hJWS, int index)
        {
            IntPtr outData;
            int outLen;
            int ret;

            ret = Interop.WeltanoPKIMsgJWSGetProtectedHeader(hJWS, index, out outData, out outLen);
            // -7 yields an empty Json object, so callers can treat a missing header like an empty
            // one; it is checked before the generic failure test.
            if (ret == -7) {
                return Json.NewObject();
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSGetProtectedHeader fail");
            }
            try {
                return GetHeaderJson(outData, outLen);
            } finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        private static Json GetHeaderJson(IntPtr outData, int outLen)
        {
            // A zero-length buffer gives an empty Json object instead of an attempt to parse an
            // empty string; otherwise the bytes are decoded as UTF-8 and handed to Json.Parse.
            byte[] bHeader = GetByteArray(outData, outLen);
            if (bHeader.Length == 0) {
                return Json.NewObject();
            }

            UTF8Encoding encoding = new UTF8Encoding();
            return Json.Parse(encoding.GetString(bHeader));
        }

        internal static Json WeltanoPKIMsgJWSGetUnprotectedHeader(IntPtr hJWS, int index)
        {
            IntPtr outData;
            int outLen;
            int ret;

            ret = Interop.WeltanoPKIMsgJWSGetUnprotectedHeader(hJWS, index, out outData, out outLen);
            // Same -7 to empty-object rule as the protected header getter, applied to the
            // unprotected header at this index.
            if (ret == -7) {
                return Json.NewObject();
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSGetUnprotectedHeader fail");
            }
            try {
                return GetHeaderJson(outData, outLen);
            } finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static string[] WeltanoPKIMsgJWSGetCriticalHeaderValue(IntPtr hJWS, int index)
        {
            IntPtr outData;
            int outLen;
            int ret;

            // outLen here is a count of string pointers, not a byte length, and each pointer leads
            // to a UTF-8 string; -7 gives an empty array.
            ret = Interop.WeltanoPKIMsgJWSGetCriticalHeaderValue(hJWS, index, out outData, out outLen);

            if (ret == -7) {
                return new string[0];
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSGetCriticalHeaderValue fail");
            }

            string[] item;
            try {
                item = new string[outLen];

                for (int i = 0; i < outLen; i++) {
                    int Offset = i * Marshal.SizeOf(typeof(IntPtr));
                    IntPtr pResponse = Marshal.ReadIntPtr(outData, Offset);
                    item[i] = GetUtf8String(pResponse);
                }
                return item;
            } finally {
                // The finally block frees every string and then the pointer array even if a read
                // in the loop fails, so no string from the list stays allocated.
                for (int i = 0; i < outLen; i++) {
                    int Offset = i * Marshal.SizeOf(typeof(IntPtr));
                    IntPtr pResponse = Marshal.ReadIntPtr(outData, Offset);
                    Interop.WeltanoPKICryptoFreeMemory(pResponse);
                }
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static byte[] WeltanoPKIMsgJWSGetPayload(IntPtr hJWS)
        {
            IntPtr outData;
            int outLen;
            int ret;

            // The payload buffer is read into a managed array and freed in finally; any status
            // other than 1 throws before anything is read.
            ret = Interop.WeltanoPKIMsgJWSGetPayload(hJWS, out outData, out outLen);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWSGetPayload fail");
            }
            try {
                return GetByteArray(outData, outLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        // JWE
        internal static void WeltanoPKIMsgJWESetAdditionalProtectedHeader(IntPtr hJWE, string header)
        {
            int ret;
            byte[] bHeader = Utf8Encode(header);

            // Same Length - 1 convention as the JWS header setters.
            ret = Interop.WeltanoPKIMsgJWESetAdditionalProtectedHeader(hJWE, bHeader, bHeader.Length - 1);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWESetAdditionalProtectedHeader fail");
            }
        }

        internal static void WeltanoPKIMsgJWESetSharedUnprotectedHeader(IntPtr hJWE, string header)
        {
            int ret;
            byte[] bHeader = Utf8Encode(header);

            // Same Length - 1 convention as the JWS header setters.
            ret = Interop.WeltanoPKIMsgJWESetSharedUnprotectedHeader(hJWE, bHeader, bHeader.Length - 1);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWESetSharedUnprotectedHeader fail");
            }
        }

        internal static void WeltanoPKIMsgJWEAddCert(IntPtr hJWE, Certificate cert,
                                                   int algo, byte[] partyUInfo, byte[] partyVInfo, int certIdType, string header)
        {
            // partyUInfo and partyVInfo are copied into native memory before the call and freed
            // right after it whatever ret is, so the native call must not keep those pointers past
            // its return.
            JWEEcdhESParam param = ToJWEEcdhESParam(partyUInfo, partyVInfo);
            int ret;
            // A null header passes a zero pointer and length 0; otherwise its UTF-8 bytes are
            // passed with their full length.
            if (header == null) {
                ret = Interop.WeltanoPKIMsgJWEAddCert(hJWE, cert.Handle, algo, ref param, certIdType, IntPtr.Zero, 0);
            }
            else {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bHeader = encoding.GetBytes(header);
                ret = Interop.WeltanoPKIMsgJWEAddCert(hJWE, cert.Handle, algo, ref param, certIdType, bHeader, bHeader.Length);
            }

            Interop.WeltanoPKICryptoFreeMemory(param.partyUInfo);
            Interop.WeltanoPKICryptoFreeMemory(param.partyVInfo);

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEAddCert fail");
            }
        }

        /// <summary>
        /// A null input gives a zero pointer and zero length for that party. If the second
        /// allocation fails the first buffer is freed before throwing, so the exception leaves no
        /// buffer from this method allocated.
        /// </summary>
        private static JWEEcdhESParam ToJWEEcdhESParam(byte[] partyUInfo, byte[] partyVInfo)
        {
            JWEEcdhESParam param = new JWEEcdhESParam();

            if (partyUInfo == null) {
                param.partyUInfo = IntPtr.Zero;
                param.partyUInfoLength = 0;
            } else {
                param.partyUInfoLength = partyUInfo.Length;
                param.partyUInfo = Interop.WeltanoPKICryptoAllocMemory(param.partyUInfoLength);
                if (param.partyUInfo == IntPtr.Zero) {
                    // Allocation failure is reported with code 0, not a native status.
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
                }
                Marshal.Copy(partyUInfo, 0, param.partyUInfo, param.partyUInfoLength);
            }

            if (partyVInfo == null) {
                param.partyVInfo = IntPtr.Zero;
                param.partyVInfoLength = 0;
            } else {
                param.partyVInfoLength = partyVInfo.Length;
                param.partyVInfo = Interop.WeltanoPKICryptoAllocMemory(param.partyVInfoLength);
                if (param.partyVInfo == IntPtr.Zero) {
                    Interop.WeltanoPKICryptoFreeMemory(param.partyUInfo);
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
                }
                Marshal.Copy(partyVInfo, 0, param.partyVInfo, param.partyVInfoLength);
            }

            return param;
        }
        
        internal static void WeltanoPKIMsgJWEAddKey(IntPtr hJWE, int algo,
                                                  byte[] key, byte[] salt, int iterCount, string header)
        {
            // salt and key must be non-null because their Lengths are read; the native salt copy
            // is freed after the call whatever ret is, and only then is ret checked.
            PKCS5PBKDFParam param = ToJWEPbes2Param(salt, iterCount);
            int ret;
            if (header == null) {
                ret = Interop.WeltanoPKIMsgJWEAddKey(hJWE, algo, ref param, key, key.Length, IntPtr.Zero, 0);
            }
            else {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bHeader = encoding.GetBytes(header);
                ret = Interop.WeltanoPKIMsgJWEAddKey(hJWE, algo, ref param, key, key.Length, bHeader, bHeader.Length);
            }

            Interop.WeltanoPKICryptoFreeMemory(param.salt);

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEAddKey fail");
            }
        }

        /// <summary>
        /// hashalgo is left at 0, and only the iteration count and a native copy of the salt are
        /// filled in; for a 16-byte salt and 1000 iterations the struct carries saltlen 16, iter
        /// 1000 and a 16-byte native buffer.
        /// </summary>
        private static PKCS5PBKDFParam ToJWEPbes2Param(byte[] salt, int iterCount)
        {
            PKCS5PBKDFParam param = new PKCS5PBKDFParam();
            param.hashalgo = 0;
            param.iter = iterCount;
            param.saltlen = salt.Length;
            param.salt = Interop.WeltanoPKICryptoAllocMemory(param.saltlen);
            if (param.salt == IntPtr.Zero) {
                throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
            }
            Marshal.Copy(salt, 0, param.salt, param.saltlen);
            return param;
        }

        internal static byte[] WeltanoPKIMsgJWEEncrypt(IntPtr hJWE, byte[] data, int offset, int length)
        {
            int ret;
            IntPtr outData;
            int outLen;

            // The offset and slice handling matches WeltanoPKIMsgJWSSetPayload: offset 0 sends the
            // array directly, and any other offset copies length bytes into tmp first.
            if (offset == 0) {
                ret = Interop.WeltanoPKIMsgJWEEncrypt(hJWE, data, length, out outData, out outLen);
            }
            else {
                byte[] tmp = new byte[length];
                Array.Copy(data, offset, tmp, 0, length);
                ret = Interop.WeltanoPKIMsgJWEEncrypt(hJWE, tmp, length, out outData, out outLen);
            }


            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEEncrypt fail");
            }

            try {
                return GetByteArray(outData, outLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static byte[] WeltanoPKIMsgJWEDecrypt(IntPtr hJWE)
        {
            int ret;
            IntPtr outData;
            int outLen;

            // No input beyond the handle; the decrypted bytes are read into a managed array and
            // the native buffer is freed in finally.
            ret = Interop.WeltanoPKIMsgJWEDecrypt(hJWE, out outData, out outLen);

            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEDecrypt fail");
            }

            try {
                return GetByteArray(outData, outLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static Json WeltanoPKIMsgJWEGetProtectedHeader(IntPtr hJWE)
        {
            IntPtr outData;
            int outLen;
            int ret;

            ret = Interop.WeltanoPKIMsgJWEGetProtectedHeader(hJWE, out outData, out outLen);
            // -7 gives an empty Json object, the same rule as the JWS header getters.
            if (ret == -7) {
                return Json.NewObject();
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEGetProtectedHeader fail");
            }
            try {
                return GetHeaderJson(outData, outLen);
            } finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static Json WeltanoPKIMsgJWEGetSharedUnprotectedHeader(IntPtr hJWE)
        {
            IntPtr outData;
            int outLen;
            int ret;

            ret = Interop.WeltanoPKIMsgJWEGetSharedUnprotectedHeader(hJWE, out outData, out outLen);
            // -7 gives an empty Json object; other failures throw.
            if (ret == -7) {
                return Json.NewObject();
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEGetSharedUnprotectedHeader fail");
            }
            try {
                return GetHeaderJson(outData, outLen);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static Json WeltanoPKIMsgJWEGetRecipientUnprotectedHeader(IntPtr hJWE, int index)
        {
            IntPtr outData;
            int outLen;
            int ret;

            ret = Interop.WeltanoPKIMsgJWEGetRecipientUnprotectedHeader(hJWE, index, out outData, out outLen);
            // index selects which recipient's header is read; -7 gives an empty Json object.
            if (ret == -7) {
                return Json.NewObject();
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEGetSharedUnprotectedHeader fail");
            }

            try {
                return GetHeaderJson(outData, outLen);
            } finally {
                Interop.WeltanoPKICryptoFreeMemory(outData);
            }
        }

        internal static string[] WeltanoPKIMsgJWEGetCriticalHeaderValue(IntPtr hJWE, int index)
        {
            IntPtr outBuf;
            int outCnt;
            int ret;

            // outCnt counts string pointers; each string and then the pointer array are freed in
            // finally, even if reading one of them fails.
            ret = Interop.WeltanoPKIMsgJWEGetCriticalHeaderValue(hJWE, index, out outBuf, out outCnt);
            if (ret == -7) {
                return new string[0];
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWEGetCriticalHeaderValue fail");
            }

            string[] item;
            try {
                item = new string[outCnt];

                for (int i = 0; i < outCnt; i++) {
                    int Offset = i * Marshal.SizeOf(typeof(IntPtr));
                    IntPtr pResponse = Marshal.ReadIntPtr(outBuf, Offset);
                    item[i] = GetUtf8String(pResponse);
                }
                return item;
            }
            finally {
                for (int i = 0; i < outCnt; i++) {
                    int Offset = i * Marshal.SizeOf(typeof(IntPtr));
                    IntPtr pResponse = Marshal.ReadIntPtr(outBuf, Offset);
                    Interop.WeltanoPKICryptoFreeMemory(pResponse);
                }
                Interop.WeltanoPKICryptoFreeMemory(outBuf);
            }
        }

        // JWT
        internal static void WeltanoPKIMsgJWTSetClaim(IntPtr hJWE, string name, string value)
        {
            // Both name and value go as whole UTF-8 arrays from Utf8Encode with no length
            // argument, unlike the header setters that pass Length - 1.
            byte[] bName = Utf8Encode(name);
            byte[] bValue = Utf8Encode(value);

            int ret = Interop.WeltanoPKIMsgJWTSetClaim(hJWE, bName, bValue);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWTSetClaim fail");
            }
        }

        internal static void WeltanoPKIMsgJWTSetAdditionalProtectedHeader(IntPtr hJWT, string header)
        {
            int ret;
            byte[] bHeader = Utf8Encode(header);

            // Same Length - 1 convention as the JWS and JWE header setters.
            ret = Interop.WeltanoPKIMsgJWTSetAdditionalProtectedHeader(hJWT, bHeader, bHeader.Length - 1);
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWTSetAdditionalProtectedHeader fail");
            }
        }

        /// <summary>
        /// Uses the same algorithm mapping and PSS branch as WeltanoPKIMsgJWSSign, adds certIdType,
        /// and decodes the native output from UTF-8 into the returned string.
        /// </summary>
        internal static string WeltanoPKIMsgJWTSign(IntPtr hJWT, Certificate cert, int algo, int certIdType)
        {
            int ret;
            IntPtr outJWT;
            int outJWTLen;
            PSSParam sc;
            sc.hashalgo = 0;
            sc.saltlen = 0;
            sc.mgfalgo = 0;
            int Algo = ToCJwsAlgorithm(algo, ref sc);

            if (Algo == -1) {
                throw new PkiException(-9, "bad jwt sign algo");
            }
            // As in JWS signing, only native algorithm 22 passes sc by reference; every other
            // algorithm passes a zero pointer.
            if (Algo == 22) {
                ret = Interop.WeltanoPKIMsgJWTSign(hJWT, cert.Handle, Algo, ref sc, certIdType,
                                                 out outJWT,
                                                 out outJWTLen);
            }
            else {
                ret = Interop.WeltanoPKIMsgJWTSign(hJWT, cert.Handle, Algo, IntPtr.Zero, certIdType,
                                                 out outJWT,
                                                 out outJWTLen);
            }
            if (ret != 1) {
                throw new PkiException(ret, "WeltanoPKIMsgJWTSign fail");
            }

            try {
                byte[] bJWT = GetByteArray(outJWT, outJWTLen);
                UTF8Encoding encoding = new UTF8Encoding();
                return encoding.GetString(bJWT);
            }
            finally {
                Interop.WeltanoPKICryptoFreeMemory(outJWT);
            }
        }
    }
}
