/*
 * Wraps the native PKI functions so the rest of the library can work with .NET types. Strings go
 * in as zero-terminated UTF-8 byte arrays. Native output is copied into managed objects, and each
 * output buffer is freed with WeltanoPKICryptoFreeMemory in a finally block after copying; outputs
 * include strings, byte buffers, time strings and double-zero-terminated string lists. Native
 * calls report success with 1. A wrapper either returns the code, turns failure into IntPtr.Zero,
 * "", null, DateTime.MinValue or false, or throws PkiException carrying the code. Exponent and
 * label bytes go in WeltanoPKICryptoAllocMemory buffers that are freed after the call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
    /// <summary>
    /// 对Interop包装一层后的互操作帮助类
    /// <br>
    /// 功能如下：
    /// <br>
    /// 1.		数据类型转换，如.Net下string与基础库统一使用的UTF8字符串的转换
    /// 2.		内存申请和释放
    /// 3.		错误处理
    /// </summary>
    internal partial class InteropHelper
    {
        #region 字符串转换 .Net下string与基础库统一使用的UTF8字符串的转换
        /// <summary>
        /// 以\0结尾的utf8字符串转换为byte[]，含结尾的\0
        /// </summary>
        private static byte[] Utf8Encode(string str)
        {
            // Measures the UTF-8 byte count first so the array can be one byte longer than the
            // encoded text. The encoder fills bytes 0..length-1 and the extra slot holds the
            // terminator. Example: "ab" gives length 2 and the array {0x61, 0x62, 0}. A null
            // string makes GetByteCount throw ArgumentNullException, so every wrapper that passes
            // a string through here throws on null unless it checks first.
            byte[] ret = null;

            System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
            int length = encoder.GetByteCount(str);

            ret = new byte[length + 1];
            encoder.GetBytes(str, 0, str.Length, (byte[])ret, 0);
            // A new byte array is already zeroed, so this store only makes the terminator
            // explicit.
            ret[length] = 0;

            return ret;
        }

        /// <summary>
        /// 以\0结尾的字符串长度，不含结尾的\0
        /// </summary>
        private static int GetStringLength(IntPtr str)
        {
            // Reads native memory one byte at a time until the first 0, with no upper bound, so
            // str must point at a zero-terminated buffer. A buffer whose first byte is 0 gives 0.
            int length = 0;
            while (true)
            {
                byte temp = Marshal.ReadByte(str, length);
                if (temp == 0)
                {
                    break;
                }
                length++;
            }
            return length;
        }

        /// <summary>
        /// 以\0结尾的utf8字符串转换为string，不含结尾的\0
        /// </summary>
        internal static string GetUtf8String(IntPtr str)
        {
            // Works in two passes: the terminator search fixes the length, then exactly that many
            // bytes are copied, so the terminator is left out. An empty native string returns ""
            // without creating an encoder.
            int length = GetStringLength(str);
            if (length == 0)
            {
                return "";
            }
            byte[] utf8 = new byte[length];
            for (int i = 0; i < length; i++)
            {
                utf8[i] = Marshal.ReadByte(str, i);
            }
            // A UTF8Encoding built with the default constructor does not throw on malformed bytes;
            // they decode to the replacement character U+FFFD.
            System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
            return encoder.GetString(utf8);
        }

        /// <summary>
        /// LPBYTE data转换为byte[]
        /// </summary>
        internal static byte[] GetByteArray(IntPtr data, int length)
        {
            // Copies length bytes from the start of data into a new managed array; freeing data
            // stays with the caller. A length of 0 yields an empty array, and a negative length
            // makes the allocation throw.
            byte[] ret = new byte[length];
            for (int i = 0; i < length; i++)
            {
                ret[i] = Marshal.ReadByte(data, i);
            }
            return ret;
        }

        /// <summary>
        /// LPBYTE data转换为byte[]
        /// </summary>
        private static byte[] GetByteArray(IntPtr data,int offset, int length)
        {
            // Same copy as the two-argument overload, but reading starts offset bytes into the
            // buffer; offset 4 and length 3 return the bytes at positions 4, 5 and 6.
            byte[] ret = new byte[length];
            for (int i = 0; i < length; i++)
            {
                ret[i] = Marshal.ReadByte(data, i + offset);
            }
            return ret;
        }
        #endregion
        #region 设备相关
        /// <summary>
        /// 查找密码设备
        /// </summary>
        /// <returns>错误码</returns>
        internal static int WeltanoPKICryptoFindDevice(int type, string sn, int flag, out IntPtr hDevice)
        {
            // The serial number goes to the native search as a zero-terminated UTF-8 buffer, and
            // the native result code is returned unchanged for the caller to check.
            byte[] utf8SN = Utf8Encode(sn);
            return Interop.WeltanoPKICryptoFindDevice(type, utf8SN, flag, out hDevice);
        }
        /// <summary>
        /// 获取设备序列号
        /// </summary>
        internal static string WeltanoPKICryptoGetSerialNumber(IntPtr hDevice)
        {
            int ret;
            IntPtr utf8SN;
            // On success the native side hands back a pointer to a string it allocated; that
            // string is freed in the finally block below.
            ret = Interop.WeltanoPKICryptoGetSerialNumber(hDevice, out utf8SN);
            // Any code other than 1 returns "" without reading utf8SN, so a failed call and an
            // empty serial number look the same to the caller.
            if (ret != 1)
            {
                return "";
            }
            // The finally block frees the native string even if decoding throws, so the buffer is
            // released on every path that reached this point.
            try
            {
                string sn = GetUtf8String(utf8SN);
                return sn;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8SN);
            }
        }
        /// <summary>
        /// 获取设备标签
        /// </summary>
        internal static string WeltanoPKICryptoGetLabel(IntPtr hDevice)
        {
            int ret;
            IntPtr utf8Label;
            // Same pattern as WeltanoPKICryptoGetSerialNumber: "" on any failure code, otherwise
            // decode the UTF-8 label and free it in finally.
            ret = Interop.WeltanoPKICryptoGetLabel(hDevice, out utf8Label);
            if (ret != 1)
            {
                return "";
            }
            try
            {
                string label = GetUtf8String(utf8Label);
                return label;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Label);
            }
        }
        /// <summary>
        /// 设备验证口令
        /// </summary>
        /// <returns>错误码</returns>
        internal static int WeltanoPKICryptoVerifyPwd(IntPtr hDevice, int type, string pwd, out int retrynum)
        {
            // The password is passed as zero-terminated UTF-8. The native code and retrynum are
            // handed back untranslated, so the caller decides how to treat a rejected password.
            byte[] utf8Pwd = Utf8Encode(pwd);
            return Interop.WeltanoPKICryptoVerifyPwd(hDevice,type,utf8Pwd,out retrynum);
        }
        /// <summary>
        /// 设备修改口令
        /// </summary>
        /// <returns>错误码</returns>
        internal static int WeltanoPKICryptoChangePwd(IntPtr hDevice, int type, string oldpwd, string newpwd, out int retrynum)
        {
            // Each password is encoded into its own zero-terminated buffer before the single
            // native call. The result code and retry count pass through unchanged.
            byte[] utf8OldPwd = Utf8Encode(oldpwd);
            byte[] utf8NewPwd = Utf8Encode(newpwd);
            return Interop.WeltanoPKICryptoChangePwd(hDevice, type, utf8OldPwd, utf8NewPwd, out retrynum);
        }
        /// <summary>
        /// 设备解锁USER口令
        /// </summary>
        /// <returns>错误码</returns>
        internal static int WeltanoPKICryptoUnlockPwd(IntPtr hDevice, int type, string sopwd, string newpwd, out int retrynum)
        {
            // sopwd and newpwd are encoded separately and passed in that order. As with the other
            // password wrappers, nothing here inspects the result code.
            byte[] utf8Sopwd = Utf8Encode(sopwd);
            byte[] utf8NewPwd = Utf8Encode(newpwd);
            return Interop.WeltanoPKICryptoUnlockPwd(hDevice, type, utf8Sopwd, utf8NewPwd, out retrynum);
        }

        /// <summary>
        /// 查找密钥对
        /// </summary>
        /// <returns>成功返回密钥对句柄，其余情况为IntPtr.Zero，由于无法得到具体错误码，故无法在外部抛出异常</returns>
        internal static IntPtr WeltanoPKICryptoFindKeypair(IntPtr hDevice, int type, string label)
        {
            byte[] utf8Label = Utf8Encode(label);
            int ret;
            IntPtr hKeyPair;
            ret = Interop.WeltanoPKICryptoFindKeypair(hDevice, type, utf8Label, out hKeyPair);
            // Only code 1 yields the handle. Every other code becomes IntPtr.Zero and the code
            // itself is discarded, so callers cannot report why the lookup failed.
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hKeyPair;
        }
        /// <summary>
        /// 获取密钥对标签
        /// </summary>
        internal static string WeltanoPKICryptoGetKeypairLabel(IntPtr hKeyPair)
        {
            int ret;
            IntPtr utf8Label;
            ret = Interop.WeltanoPKICryptoGetKeypairLabel(hKeyPair, out utf8Label);
            // Same "" on failure, decode then free pattern as the device label getter, applied to
            // a key pair handle.
            if (ret != 1)
            {
                return "";
            }
            try
            {
                string label = GetUtf8String(utf8Label);
                return label;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Label);
            }
        }
        #endregion

        #region 密钥相关
        /// <summary>
        /// 生成密钥对
        /// </summary>
        /// <returns>成功返回密钥对句柄，其余情况为IntPtr.Zero，由于无法得到具体错误码，故无法在外部抛出异常</returns>
        internal static IntPtr WeltanoPKICryptoGenerateKeypair(
            IntPtr hDevice, int algo, int keyBits,
            int type, string label)
        {
            byte[] utf8Label = Utf8Encode(label);
            int ret;
            IntPtr hKeyPair;
            // The parameter block argument is IntPtr.Zero, so no algorithm-specific settings are
            // sent. The RSA and ECC variants below pass a filled structure through the same native
            // function instead.
            ret = Interop.WeltanoPKICryptoGenerateKeypair(hDevice,algo,keyBits,IntPtr.Zero,type,utf8Label,out hKeyPair);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hKeyPair;
        }

        /// <summary>
        /// The optional exponent must sit in native memory because GenRSAParam carries a pointer
        /// and a length. It is copied into a WeltanoPKICryptoAllocMemory buffer, which is freed
        /// right after the generate call whether that call succeeded or not. A null e leaves the
        /// pointer zero and the length 0. The algorithm code is fixed here, not taken from the
        /// caller, and failure at any step returns IntPtr.Zero.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoGenerateRSAKeypair(
            IntPtr hDevice, bool temp, int keyBits, byte[] e,
            int type, string label)
        {
            byte[] utf8Label = Utf8Encode(label);
            int ret;
            // Every field is assigned before the struct is passed by ref, as C# requires for a
            // local struct.
            GenRSAParam param;
            param.e = IntPtr.Zero;
            param.eLen = 0;
            // The flag field is an int, so the bool becomes 1 or 0.
            param.m_temp = temp ? 1 : 0;
            param.reserve = IntPtr.Zero;
            if (e != null)
            {
                param.eLen = e.Length;
                param.e = Interop.WeltanoPKICryptoAllocMemory(param.eLen);
                // If allocation fails the method returns before calling the generator, so there is
                // nothing to free yet.
                if (param.e == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                Marshal.Copy(e, 0, param.e, param.eLen);
            }
            IntPtr hKeyPair;
            ret = Interop.WeltanoPKICryptoGenerateKeypair(
                hDevice, 1, keyBits, ref param, type, utf8Label, out hKeyPair);

            // The exponent buffer is freed before ret is checked, so it is released on both
            // success and failure.
            if (param.e != IntPtr.Zero)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.e);
            }
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hKeyPair;
        }

        /// <summary>
        /// Maps the caller's curve code to the key size in bits that the generator expects
        /// alongside it. Several codes share a size: codes 3, 7 and 10 all give 256, and codes 1, 6
        /// and 8 give 192. Any code not listed returns -1, which WeltanoPKICryptoGenerateECCKeypair
        /// treats as unsupported.
        /// </summary>
        private static int GetECCBits(int curve)
        {
            switch (curve)
            {
                case 1:
                case 8:
                    return 192;
                case 2:
                case 9:
                    return 224;
                case 3:
                    return 256;
                case 4:
                case 12:
                    return 384;
                case 5:
                    return 521;
                case 6:
                    return 192;
                case 7:
                case 10:
                case 14:
                case 15:
                case 16:
                    return 256;
                case 13:
                    return 512;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Derives keybits from the curve code, so the caller only chooses the curve. An unknown
        /// code returns IntPtr.Zero before any native call. The curve and temp flag go in a
        /// GenECCParam passed by ref together with a fixed algorithm code. Example: curve 5 gives
        /// keybits 521, and both 5 and 521 are sent.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoGenerateECCKeypair(
            IntPtr hDevice, bool temp, int curve,
            int type, string label)
        {
            byte[] utf8Label = Utf8Encode(label);
            int ret;
            int keybits = GetECCBits(curve);
            if (keybits < 0)
            {
                return IntPtr.Zero;
            }
            GenECCParam param;
            param.curve = curve;
            // The flag field is an int, so the bool becomes 1 or 0.
            param.temp = temp ? 1 : 0;
            param.reserve = IntPtr.Zero;
            IntPtr hKeyPair;
            ret = Interop.WeltanoPKICryptoGenerateKeypair(
                hDevice, 4, keybits, ref param, type, utf8Label, out hKeyPair);
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hKeyPair;
        }
        #endregion
        #region 密钥导入导出

        /// <summary>
        /// Every (array, offset, length) wrapper in this class follows this rule. With offset 0 the
        /// array is passed as is and the native side is told to read length bytes. Otherwise the
        /// range offset..offset+length-1 is copied into a new array, so the native side always
        /// receives data starting at index 0. Example: offset 8 and length 32 copy blob[8] through
        /// blob[39]. A range outside blob makes Array.Copy throw before any native call.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportKeypair(
            IntPtr hDevice, byte[] blob, int offset, int length,
            int type, string label)
        {
            byte[] utf8Label = Utf8Encode(label);
            int ret;
            IntPtr hKeyPair;
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoImportKeypair(hDevice, blob, length, type, utf8Label, out hKeyPair);
            }
            else
            {
                byte[] param = new byte[length];
                Array.Copy(blob, offset, param, 0, length);
                ret = Interop.WeltanoPKICryptoImportKeypair(hDevice, param, length, type, utf8Label, out hKeyPair);
            }
            // As with key pair lookup, any failure code is dropped and reported only as
            // IntPtr.Zero.
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hKeyPair;
        }

        /// <summary>
        /// Imports public key bytes into a handle; unlike key pair import there is no type or
        /// label, and failure again yields IntPtr.Zero.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportPublicKey(
            IntPtr hDevice, byte[] blob, int offset, int length)
        {
            int ret;
            IntPtr hPublicKey;
            // Same offset rule as WeltanoPKICryptoImportKeypair.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoImportPublicKey(hDevice, blob, length,out hPublicKey);
            }
            else
            {
                byte[] param = new byte[length];
                Array.Copy(blob, offset, param, 0, length);
                ret = Interop.WeltanoPKICryptoImportPublicKey(hDevice, param, length,out hPublicKey);
            }
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hPublicKey;
        }

        /// <summary>
        /// Same flow as WeltanoPKICryptoImportPublicKey; only the native entry point differs.
        /// </summary>
        internal static IntPtr WeltanoPKICryptoImportPublicKeyFromSubjectPublicKeyInfo(
            IntPtr hDevice, byte[] blob, int offset, int length)
        {
            int ret;
            IntPtr hPublicKey;
            // Same offset rule as WeltanoPKICryptoImportKeypair.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoImportPublicKeyFromSubjectPublicKeyInfo(
                    hDevice, blob, length, out hPublicKey);
            }
            else
            {
                byte[] param = new byte[length];
                Array.Copy(blob, offset, param, 0, length);
                ret = Interop.WeltanoPKICryptoImportPublicKeyFromSubjectPublicKeyInfo(
                    hDevice, param, length, out hPublicKey);
            }
            if (ret != 1)
            {
                return IntPtr.Zero;
            }
            return hPublicKey;
        }

        /// <summary>
        /// Unlike the import wrappers, failure throws PkiException carrying the native code rather
        /// than returning a sentinel. On success the native buffer of length bytes is copied, then
        /// freed in finally, so the returned array does not depend on native memory.
        /// </summary>
        internal static byte[] WeltanoPKICryptoExportPublicKey(IntPtr hPublicKey)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoExportPublicKey(hPublicKey,out blob,out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoExportPublicKey Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }

        /// <summary>
        /// Same throw-on-failure, copy-then-free pattern as WeltanoPKICryptoExportPublicKey, for
        /// the encoded form the native side produces.
        /// </summary>
        internal static byte[] WeltanoPKICryptoGetSubjectPublicKeyInfoEncode(IntPtr hPublicKey)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoGetSubjectPublicKeyInfoEncode(hPublicKey, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoGetSubjectPublicKeyInfoEncode Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }

        #endregion

        #region 摘要相关
        /// <summary>
        /// Finishes the hash behind hHash and returns its output as a managed copy; a failure code
        /// is thrown as PkiException, and the native buffer is freed after copying.
        /// </summary>
        internal static byte[] WeltanoPKICryptoHashFinal(IntPtr hHash)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoHashFinal(hHash, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoHashFinal Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob,length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }
        #endregion
        #region MAC相关
        /// <summary>
        /// Same finish pattern as WeltanoPKICryptoHashFinal, for a MAC handle.
        /// </summary>
        internal static byte[] WeltanoPKICryptoMacFinal(IntPtr hMac)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoMacFinal(hMac, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoMacFinal Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }
        #endregion
        #region 加解密相关
        internal static byte[] WeltanoPKICryptoCipherUpdate(IntPtr hCipher,
            byte[] inData, int offset, int len)
        {
            IntPtr blob;
            int length;
            int ret;
            // Same offset rule as WeltanoPKICryptoImportKeypair. Each call returns the output
            // produced for this chunk as its own buffer.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoCipherUpdate(hCipher, inData, len, out blob, out length);
            }
            else
            {
                byte[] param = new byte[len];
                Array.Copy(inData, offset, param, 0, len);
                ret = Interop.WeltanoPKICryptoCipherUpdate(hCipher, param, len, out blob, out length);
            }
            // A failure code is thrown as PkiException. If the native side reports length 0 for a
            // chunk, an empty array is returned.
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoCipherUpdate Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }

        /// <summary>
        /// Returns the output of the native final step for hCipher as a separate array; it is not
        /// merged here with any earlier CipherUpdate output.
        /// </summary>
        internal static byte[] WeltanoPKICryptoCipherFinal(IntPtr hCipher)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoCipherFinal(hCipher, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoCipherFinal Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }
        #endregion
        #region PKCS#1签名相关
        /// <summary>
        /// Same finish pattern as the hash and MAC wrappers, returning the signature bytes produced
        /// for hSign.
        /// </summary>
        internal static byte[] WeltanoPKICryptoSignFinal(IntPtr hSign)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoSignFinal(hSign, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoSignFinal Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }

        /// <summary>
        /// hash.Length is read before the call, so a null hash throws NullReferenceException. The
        /// parameter block is IntPtr.Zero, so only the algo code and the hash bytes are sent.
        /// </summary>
        internal static byte[] WeltanoPKICryptoSignHash(IntPtr hKeypair,
            int algo, byte[] hash)
        {
            IntPtr blob;
            int length;
            int ret = Interop.WeltanoPKICryptoSignHash(hKeypair,
                algo, IntPtr.Zero, hash, hash.Length, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoSignHash Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }

        /// <summary>
        /// This overload ignores any caller-chosen algorithm code and always sends the fixed code
        /// 22. The PSSParam fields hashalgo, mgfalgo and saltlen are filled from the arguments and
        /// passed by ref. Output handling matches the other sign wrappers.
        /// </summary>
        internal static byte[] WeltanoPKICryptoSignHash(IntPtr hKeypair,
            int mgfAlgo, int saltLen, int hashAlgo, byte[] hash)
        {
            IntPtr blob;
            int length;
            // All three fields are assigned, which lets this uninitialised struct local be passed
            // by ref.
            PSSParam param;
            param.hashalgo = hashAlgo;
            param.mgfalgo = mgfAlgo;
            param.saltlen = saltLen;
            int ret = Interop.WeltanoPKICryptoSignHash(hKeypair, 22,
                ref param, hash, hash.Length, out blob, out length);
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoSignHash Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(blob, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(blob);
            }
        }

        /// <summary>
        /// Builds the same PSSParam with the same fixed code 22 as the PSS signing overload, then
        /// verifies the signature over hash.
        /// </summary>
        internal static bool WeltanoPKICryptoPSSVerifyHash(IntPtr hKeypair,
            int mgfAlgo, int saltLen, int hashAlgo, byte[] hash, byte[] signature)
        {
            PSSParam param;
            param.hashalgo = hashAlgo;
            param.mgfalgo = mgfAlgo;
            param.saltlen = saltLen;

            int ret = Interop.WeltanoPKICryptoVerifyHash(hKeypair, 22,
                ref param, hash, hash.Length, signature, signature.Length);

            // Any result other than 1 returns false and no exception is thrown, so a mismatched
            // signature and an error such as a bad handle cannot be told apart.
            if (ret == 1)
            {
                return true;
            }
            return false;
        }
        #endregion
        #region PKCS#1加解密
        internal static byte[] WeltanoPKICryptoPublicKeyEncrypt(IntPtr hPublicKey,
            int algo, byte[] clear, int offset, int clearLength)
        {
            IntPtr cipher;
            int length;
            int ret;
            // Passes IntPtr.Zero as the parameter block and follows the offset rule of
            // WeltanoPKICryptoImportKeypair for the plaintext range. The ciphertext is copied out
            // and freed after the call.
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoPublicKeyEncrypt(hPublicKey,
                    algo, IntPtr.Zero, clear, clearLength, out cipher, out length);
            }
            else
            {
                byte[] param = new byte[clearLength];
                Array.Copy(clear, offset, param, 0, clearLength);
                ret = Interop.WeltanoPKICryptoPublicKeyEncrypt(hPublicKey,
                    algo, IntPtr.Zero, param, clearLength, out cipher, out length);
            }
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoPublicKeyEncrypt Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(cipher, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(cipher);
            }
        }

        /// <summary>
        /// The only extra parameter is hashAlgo, passed by ref, so the native side receives the
        /// address of this method's own copy of the argument. Any write the native side makes there
        /// never reaches the caller's variable.
        /// </summary>
        internal static byte[] WeltanoPKICryptoPublicKeySM2Encrypt(
            IntPtr hPublicKey, int encalgo, int hashAlgo, 
            byte[] clear ,int offset, int clearLength)
        {
            IntPtr cipher;
            int length;
            int ret;
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoPublicKeyEncrypt(hPublicKey,
                    encalgo, ref hashAlgo, clear, clearLength, out cipher, out length);
            }
            else
            {
                byte[] param = new byte[clearLength];
                Array.Copy(clear, offset, param, 0, clearLength);
                ret = Interop.WeltanoPKICryptoPublicKeyEncrypt(hPublicKey,
                    encalgo, ref hashAlgo, param, clearLength, out cipher, out length);
            }
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoPublicKeyEncrypt Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(cipher, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(cipher);
            }
        }

        internal static byte[] WeltanoPKICryptoPublicKeyOAEPEncrypt(
            IntPtr hPublicKey, int encalgo, int hashAlgo, int mgfAlgo,byte[] label,
            byte[] clear ,int offset, int clearLength)
        {
            // default(OAEPParam) zeroes every field, so any field not set below goes to native
            // code as zero.
            OAEPParam param = default(OAEPParam);
            param.hashalgo = hashAlgo;
            param.mgfalgo = mgfAlgo;
            // A non-null label is copied into a WeltanoPKICryptoAllocMemory buffer because the
            // struct carries a pointer. If that allocation fails, PkiException with code 0 is
            // thrown before any encryption. A null label is sent as a zero pointer with length 0.
            if (label != null)
            {
                param.label = Interop.WeltanoPKICryptoAllocMemory(label.Length);
                if (param.label == IntPtr.Zero)
                {
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory Fail");
                }
                Marshal.Copy(label, 0, param.label, label.Length);
                param.labellen = label.Length;
            }
            else
            {
                param.label = IntPtr.Zero;
                param.labellen = 0;
            }
            IntPtr cipher;
            int length;
            int ret;
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoPublicKeyEncrypt(hPublicKey,
                    encalgo, ref param, clear, clearLength, out cipher, out length);
            }
            else
            {
                byte[] clearparam = new byte[clearLength];
                Array.Copy(clear, offset, clearparam, 0, clearLength);
                ret = Interop.WeltanoPKICryptoPublicKeyEncrypt(hPublicKey,
                    encalgo, ref param, clearparam, clearLength, out cipher, out length);
            }
            // The label buffer is freed before ret is checked, so it is released whether
            // encryption succeeded or failed, and only when one was allocated.
            if (label != null)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.label);
            }
            // Only after the label is released does a failure code turn into PkiException; on
            // success the ciphertext is copied and the native buffer freed.
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoPublicKeyEncrypt Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(cipher, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(cipher);
            }
        }

        /// <summary>
        /// Mirrors WeltanoPKICryptoPublicKeyEncrypt with a key pair handle. The cipher range
        /// follows the offset rule, and the recovered bytes are copied and then freed.
        /// </summary>
        internal static byte[] WeltanoPKICryptoPrivateKeyDecrypt(
            IntPtr hKeypair, int algo, byte[] cipher,int offset, int cipherLength)
        {
            IntPtr clear;
            int length;
            int ret;
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoPrivateKeyDecrypt(hKeypair,
                    algo, IntPtr.Zero, cipher, cipherLength, out clear, out length);
            }
            else
            {
                byte[] param = new byte[cipherLength];
                Array.Copy(cipher, offset, param, 0, cipherLength);
                ret = Interop.WeltanoPKICryptoPrivateKeyDecrypt(hKeypair,
                    algo, IntPtr.Zero, param, cipherLength, out clear, out length);
            }
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoPrivateKeyDecrypt Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(clear, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(clear);
            }
        }

        /// <summary>
        /// Mirrors WeltanoPKICryptoPublicKeySM2Encrypt: hashAlgo is again passed by ref as the
        /// local copy, and the result is copied and freed.
        /// </summary>
        internal static byte[] WeltanoPKICryptoPrivateKeySM2Decrypt(
            IntPtr hKeypair, int encalgo, int hashAlgo, 
            byte[] cipher ,int offset, int cipherLength)
        {
            IntPtr clear;
            int length;
            int ret;
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoPrivateKeyDecrypt(hKeypair,
                    encalgo, ref hashAlgo, cipher, cipherLength, out clear, out length);
            }
            else
            {
                byte[] param = new byte[cipherLength];
                Array.Copy(cipher, offset, param, 0, cipherLength);
                ret = Interop.WeltanoPKICryptoPrivateKeyDecrypt(hKeypair,
                    encalgo, ref hashAlgo, param, cipherLength, out clear, out length);
            }
            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoPrivateKeyDecrypt Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(clear, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(clear);
            }
        }

        internal static byte[] WeltanoPKICryptoPrivateKeyOAEPDecrypt(
            IntPtr hKeypair, int encalgo, int hashAlgo, int mgfAlgo, byte[] label,
            byte[] cipher, int offset, int cipherLength)
        {
            // Same label handling as WeltanoPKICryptoPublicKeyOAEPEncrypt. The sliced ciphertext
            // goes in param2 because the name param already holds the OAEP structure.
            OAEPParam param = default(OAEPParam);
            param.hashalgo = hashAlgo;
            param.mgfalgo = mgfAlgo;
            if (label != null)
            {
                param.label = Interop.WeltanoPKICryptoAllocMemory(label.Length);
                if (param.label == IntPtr.Zero)
                {
                    throw new PkiException(0, "WeltanoPKICryptoAllocMemory Fail");
                }
                Marshal.Copy(label, 0, param.label, label.Length);
                param.labellen = label.Length;
            }
            else
            {
                param.label = IntPtr.Zero;
                param.labellen = 0;
            }
            IntPtr clear;
            int length;
            int ret;
            if (offset == 0)
            {
                ret = Interop.WeltanoPKICryptoPrivateKeyDecrypt(hKeypair,
                    encalgo, ref param, cipher, cipherLength, out clear, out length);
            }
            else
            {
                byte[] param2 = new byte[cipherLength];
                Array.Copy(cipher, offset, param2, 0, cipherLength);
                ret = Interop.WeltanoPKICryptoPrivateKeyDecrypt(hKeypair,
                    encalgo, ref param, param2, cipherLength, out clear, out length);
            }

            // Freed before the result check, so the label buffer is released on both outcomes.
            if (label != null)
            {
                Interop.WeltanoPKICryptoFreeMemory(param.label);
            }

            if (ret != 1)
            {
                throw new PkiException(ret, "WeltanoPKICryptoPrivateKeyDecrypt Fail");
            }
            try
            {
                byte[] ret2 = GetByteArray(clear, length);
                return ret2;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(clear);
            }
        }
        #endregion
        #region 证书相关
        /// <summary>
        /// 获取证书编码
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="flag">获取方式</param>
        /// <returns></returns>
        internal static byte[] WeltanoPKICertGetCertEncode(IntPtr hCert, int flag)
        {
            IntPtr cert;
            int len;
            // flag is passed through untouched. A failure code is thrown as PkiException, and the
            // len encoded bytes are copied before the native buffer is freed.
            int ret2 = Interop.WeltanoPKICertGetCertEncode(hCert, flag, out cert, out len);
            if (ret2 != 1)
            {
                throw new PkiException(ret2, "WeltanoPKICertGetCertEncode Fail");
            }
            try
            {
                byte[] ret = GetByteArray(cert, len);
                return ret;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(cert);
            }
        }
        /// <summary>
        /// 获取证书字符串属性
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="attrId">属性定义</param>
        /// <returns></returns>
        internal static string WeltanoPKICertGetCertStringAttribute(
            IntPtr hCert, int attrId)
        {
            IntPtr utf8Attr;
            int ret2 = Interop.WeltanoPKICertGetCertStringAttribute(hCert,
                attrId, out utf8Attr);

            // Returns null on failure, unlike the device and key pair string getters, which return
            // "".
            if (ret2 != 1)
            {
                return null;
            }
            try
            {
                string ret = GetUtf8String(utf8Attr);
                return ret;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Attr);
            }
        }
        /// <summary>
        /// 查找请取字符串属性类型所占用的内存
        /// </summary>
        /// <param name="str">\0\0结尾的字符串</param>
        /// <param name="mem">字符串所占用的内存</param>
        /// <returns>字符串个数</returns>
        private static int GetStringArrayCount(IntPtr str, out byte[] mem)
        {
            // Reads bytes until two consecutive zeros and copies every byte read, terminators
            // included, into mem. It counts each zero that follows a non-zero byte or starts the
            // buffer. temp2 holds the previous byte and starts at 1, so a leading zero counts as
            // an empty string instead of ending the list. Example: a,0,b,0,0 gives count 2 and a
            // 5-byte mem; 0,0 gives count 1, one empty string.
            int pos = 0;
            byte temp;
            byte temp2 = 1;
            int stringCount = 0;
            List<byte> memList = new List<byte>();
            while (true)
            {
                temp = Marshal.ReadByte(str, pos);
                memList.Add(temp);
                pos++;
                if (temp == 0)
                {
                    if (temp2 == 0)
                    {
                        break;
                    }
                    stringCount++;
                }
                temp2 = temp;
            }
            mem = memList.ToArray();
            return stringCount;
        }
        
        private static string[] GetStringArrayArray(byte[] mem,int count)
        {
            // pos2 marks where the current string starts. At each zero the length is pos - pos2 -
            // 1 because pos has already stepped past that zero. Trace a,0,b,0,0: the zero at index
            // 1 leaves pos at 2, length 1, "a", and pos2 becomes 2. The zero at index 3 gives
            // length 4-2-1=1, "b". The final zero is never read, because the loop stops after
            // count strings.
            int pos = 0;
            byte temp;
            int length;
            int pos2 = 0;
            string[] ret = new string[count];
            for (int i = 0; i < count; i++)
            {
                while (pos < mem.Length)
                {
                    temp = mem[pos];
                    pos++;
                    if (temp == 0)
                    {
                        length = pos - pos2 - 1;
                        System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                        ret[i] = encoder.GetString(mem, pos2, length);
                        pos2 = pos;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 从\0\0结尾的字符串获取字符串数组
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string[] GetStringArray(IntPtr str)
        {
            byte[] mem;
            // Native memory is scanned once into mem; splitting and decoding then work only on
            // that managed copy.
            int count = GetStringArrayCount(str, out mem);
            if (count == 0)
            {
                return new string[0];
            }
            return GetStringArrayArray(mem, count);
        }

        /// <summary>
        ///  获取证书字符串属性，获取到的属性为字符串数组
        ///  主要用于获取EKU属性
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="attrId">属性定义</param>
        /// <returns></returns>
        internal static string[] WeltanoPKICertGetCertStringArrayAttribute(
            IntPtr hCert, int attrId)
        {
            // Asks the native side whether attrId is a multi-valued string attribute before
            // reading. If it answers 0, null is returned without touching the certificate.
            if (Interop.WeltanoPKICertIsMultiValueStringAttribute(attrId) == 0)
            {
                return null;
            }

            IntPtr str;
            int ret2 = Interop.WeltanoPKICertGetCertStringAttribute(hCert,
                attrId, out str);

            // A failed read also gives null, so null covers both a single-valued attribute and a
            // failed call.
            if (ret2 != 1)
            {
                return null;
            }
            try
            {
                // The native list is copied by GetStringArray before the finally block frees it.
                string[] ret = GetStringArray(str);
                return ret;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(str);
            }
        }

        /// <summary>
        /// 设置证书字符串属性，设置的属性为字符串数组
        /// 主要用于设置EKU属性
        /// 格式为OID1\0OID2\0...OIDn\0，最后一个OID后的\0也不能省略，空的EKU用\0表示
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="attrId">属性定义</param>
        /// <param name="value">属性值</param>
        /// <returns></returns>
        internal static int WeltanoPKICertSetCertStringAttribute(
            IntPtr hCert, int attrId, string value)
        {
            // Null is rejected with ArgumentException before encoding.
            if (value == null)
            {
                throw new ArgumentException("WeltanoPKICertSetCertStringAttribute输入空指针");
            }
            // Utf8Encode appends only one terminator, so the separators of the documented list
            // format must already be in value as '\0' characters. For example, "1.2\0" is sent as
            // the bytes of "1.2" followed by two zeros, the second one added by Utf8Encode.
            byte[] utf8Attr = Utf8Encode(value);
            return Interop.WeltanoPKICertSetCertStringAttribute(hCert, attrId, utf8Attr);
        }
        #endregion
        #region 时间相关
        /// <summary>
        /// 将以\0结尾的时间字符串转换为DateTime类型
        /// 支持YYYYMMDDHHMMSSZ和YYYYMMDDHHMMSS.SSSZ两种格式，
        /// YYYYMMDDHHMMSSZ格式会直接输出，YYYYMMDDHHMMSS.SSSZ格式会保留毫秒部分输出
        /// 时间字符串为协调世界时（UTC）
        /// </summary>
        private static DateTime GetDateTime(IntPtr str)
        {
            // Each byte is cast straight to a char with no UTF-8 decoding, so only ASCII digits,
            // '.' and 'Z' can pass the checks. The text must have at least 15 characters, 14
            // leading digits and a final 'Z'. Any violation returns DateTime.MinValue instead of
            // throwing.
            int length = GetStringLength(str);
            if (length < 15)
            {
                return DateTime.MinValue;
            }
            char[] gmtString = new char[length];
            for (int i = 0; i < length; i++)
            {
                gmtString[i] = (char)Marshal.ReadByte(str, i);
            }
            for (int i = 0; i < 14; i++)
            {
                if (gmtString[i] > '9' || gmtString[i] < '0')
                {
                    return DateTime.MinValue;
                }
            }
            if (gmtString[length - 1] != 'Z')
            {
                return DateTime.MinValue;
            }
            // The fields are fixed-width slices: year 0-3, month 4-5, day 6-7, hour 8-9, minute
            // 10-11, second 12-13. Conversion sees only digits, but an out-of-range field such as
            // month 13 still makes the DateTime constructor throw ArgumentOutOfRangeException.
            int Y = Convert.ToInt32(new string(gmtString, 0, 4), 10);
            int M = Convert.ToInt32(new string(gmtString, 4, 2), 10);
            int D = Convert.ToInt32(new string(gmtString, 6, 2), 10);
            int h = Convert.ToInt32(new string(gmtString, 8, 2), 10);
            int m = Convert.ToInt32(new string(gmtString, 10, 2), 10);
            int s = Convert.ToInt32(new string(gmtString, 12, 2), 10);
            // With length 15, index 14 is the 'Z', so there is no fraction and the result has
            // whole seconds.
            if(length == 15)
            {
                return new DateTime(Y,M,D,h,m,s,DateTimeKind.Utc);
            }
            if(gmtString[14] != '.')
            {
                return DateTime.MinValue;
            }
            // Length 16 with '.' at index 14 leaves only the 'Z' after the dot, an empty fraction,
            // which is rejected.
            if (length == 16)
            {
                return DateTime.MinValue;
            }

            for (int i = 15; i < length - 1; i++)
            {
                if (gmtString[i] < '0' || gmtString[i] > '9')
                {
                    return DateTime.MinValue;
                }
            }
            // Fraction digits are weighted 100, 10 and 1 to give milliseconds. When scale reaches
            // 0 the loop stops, so digits after the third are dropped without rounding. ".5Z"
            // gives 500, ".25Z" gives 250, and ".1239Z" gives 123.
            int ms = 0;
            int scale = 100;
            for (int i = 15; i < length - 1; i ++)
            {
                ms += (gmtString[i] - '0') * scale;
                scale /= 10;
                if(scale == 0)
                {
                    break;
                }
            }
            int mmm = ms;
            // The result has Kind Utc because the text is read as UTC.
            return new DateTime(Y, M, D, h, m, s, mmm, DateTimeKind.Utc);
        }
        
        internal static DateTime GetDateTime(string str)
        {
            // Applies the same rules as the pointer overload to a managed string; a null str
            // throws NullReferenceException here. Characters above ASCII simply fail the digit
            // checks.
            int length = str.Length;
            if (length < 15)
            {
                return DateTime.MinValue;
            }
            char[] gmtString = str.ToCharArray();
            for (int i = 0; i < 14; i++)
            {
                if (gmtString[i] > '9' || gmtString[i] < '0')
                {
                    return DateTime.MinValue;
                }
            }
            if (gmtString[length - 1] != 'Z')
            {
                return DateTime.MinValue;
            }
            int Y = Convert.ToInt32(new string(gmtString, 0, 4), 10);
            int M = Convert.ToInt32(new string(gmtString, 4, 2), 10);
            int D = Convert.ToInt32(new string(gmtString, 6, 2), 10);
            int h = Convert.ToInt32(new string(gmtString, 8, 2), 10);
            int m = Convert.ToInt32(new string(gmtString, 10, 2), 10);
            int s = Convert.ToInt32(new string(gmtString, 12, 2), 10);
            // Whole-second form, as in the pointer overload.
            if (length == 15)
            {
                return new DateTime(Y, M, D, h, m, s, DateTimeKind.Utc);
            }
            if (gmtString[14] != '.')
            {
                return DateTime.MinValue;
            }
            if (length == 16)
            {
                return DateTime.MinValue;
            }

            for (int i = 15; i < length - 1; i++)
            {
                if (gmtString[i] < '0' || gmtString[i] > '9')
                {
                    return DateTime.MinValue;
                }
            }
            // Same millisecond weighting as the pointer overload: at most three fraction digits
            // count.
            int ms = 0;
            int scale = 100;
            for (int i = 15; i < length - 1; i++)
            {
                ms += (gmtString[i] - '0') * scale;
                scale /= 10;
                if (scale == 0)
                {
                    break;
                }
            }
            int mmm = ms;
            return new DateTime(Y, M, D, h, m, s, mmm, DateTimeKind.Utc);
        }

        /// <summary>
        /// 获取证书时间属性
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="attrId">属性定义</param>
        /// <returns></returns>
        internal static DateTime WeltanoPKICertGetCertDateTimeAttribute(
            IntPtr hCert, int attrId)
        {
            IntPtr utf8Time;
            int ret2 = Interop.WeltanoPKICertGetCertStringAttribute(hCert,
                attrId, out utf8Time);

            // A failed read returns DateTime.MinValue, the same value GetDateTime returns for
            // malformed text, so MinValue covers both cases.
            if (ret2 != 1)
            {
                return DateTime.MinValue;
            }
            try
            {
                // Parsing finishes before the finally block frees the native time string.
                DateTime ret = GetDateTime(utf8Time);
                return ret;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Time);
            }
        }
        #endregion
        #region 证书扩展项相关
        /// <summary>
        /// 根据OID查找证书中的扩展项
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="oid">OID</param>
        /// <param name="crical">该扩展项是否为关键扩展项</param>
        /// <param name="extValue">该扩展项的值</param>
        /// <returns></returns>
        internal static int WeltanoPKICertFindExtension(
            IntPtr hCert, string oid,
            out bool crical, out byte[] extValue)
        {
            // The OID goes in as zero-terminated UTF-8. The native side reports criticality as an
            // int plus a buffer and length for the extension value. Its result code is returned.
            byte[] utf8Oid = Utf8Encode(oid);
            int ret2;
            IntPtr blob;
            int length;
            int critical;
            ret2 = Interop.WeltanoPKICertFindExtension(hCert, utf8Oid,
                out critical, out blob, out length);
            if (ret2 != 1)
            {
                // Both out parameters must be assigned before returning, so failure sets false and
                // null and passes the native code back.
                crical = false;
                extValue = null;
                return ret2;
            }
            else
            {
                // Any non-zero criticality flag counts as critical.
                if (critical != 0)
                {
                    crical = true;
                }
                else
                {
                    crical = false;
                }
				try{
					// The extension bytes are copied before the finally block frees blob; success
					// always returns 1.
					extValue = new byte[length];
					for (int i = 0; i < length; i++)
					{
						extValue[i] = Marshal.ReadByte(blob, i);
					}
					return 1;
				}finally{
					Interop.WeltanoPKICryptoFreeMemory(blob);
				}
            }
        }

        /// <summary>
        /// 获取证书密钥对
        /// </summary>
        /// <param name="hCert">证书句柄</param>
        /// <param name="flag">ECC算法位数选择</param>
        /// <param name="purpose">证书密钥对的用途</param>
        /// <param name="pwd">私钥保护口令；如果私钥保护方式为口令保护方式，该参数为UTF8编码的口令字符串长度是Netca.Pki.Define.WELTANO_PKI_PWDLIMIT-1个字符。</param>
        /// <returns></returns>
        internal static IntPtr WeltanoPKICertGetCertKeyPair(IntPtr hCert,
            int flag, int purpose, string pwd)
        {
            // A null password selects a separate native entry point that takes IntPtr.Zero.
            // Otherwise the password goes in as zero-terminated UTF-8. In both branches the native
            // handle is returned with no result check here.
            if (pwd == null)
            {
                return Interop.WeltanoPKICertGetCertKeyPairWithoutPwd(hCert,
                    flag, purpose, IntPtr.Zero);
            }
            byte[] utf8Pwd = Utf8Encode(pwd);
            return Interop.WeltanoPKICertGetCertKeyPair(hCert,flag,purpose,utf8Pwd);
        }
        #endregion
        #region 证书存储相关
        /// <summary>
        /// 打开证书存储
        /// </summary>
        internal static IntPtr WeltanoPKICertOpenStore(
            int type, string name)
        {
            // The store name is encoded like the other strings, so a null name throws from the
            // encoder, and the native store handle is returned directly.
            byte[] utf8Label = Utf8Encode(name);
            return Interop.WeltanoPKICertOpenStore(type, utf8Label);
        }
        /// <summary>
        /// 从pfx创建证书存储
        /// </summary>
        internal static IntPtr WeltanoPKICertLoadPFX(byte[] data,
            int offset, int length, string pwd)
        {
            byte[] utf8Pwd;
            // A null password becomes a one-byte buffer holding only the terminator, an empty
            // zero-terminated string, not the null pointer WeltanoPKICertGetCertKeyPair uses.
            if (pwd == null)
            {
                utf8Pwd = new byte[1];
                utf8Pwd[0] = 0;
            }
            else
            {
                utf8Pwd = Utf8Encode(pwd);
            }
            // Same offset rule as WeltanoPKICryptoImportKeypair, applied to the PFX bytes.
            if (offset == 0)
            {
                return Interop.WeltanoPKICertLoadPFX(data, length, utf8Pwd);
            }
            byte[] param = new byte[length];
            Array.Copy(data, offset, param, 0, length);
            return Interop.WeltanoPKICertLoadPFX(param, length, utf8Pwd);
        }
        #endregion
        #region 证书验证有关
        /// <summary>
        /// 检验证书基本功能
        /// </summary>
        /// <returns></returns>
        internal static int WeltanoPKICertVerifyCert(IntPtr hCertificate,
          string checkTime, int flag, out int status, out IntPtr revokeInfo)
        {
            // A non-null checkTime is sent as zero-terminated UTF-8, and a null one as
            // IntPtr.Zero. The native code, status and revokeInfo are all passed straight back.
            if (checkTime != null)
            {
                byte[] utf8Time = Utf8Encode(checkTime);
                return Interop.WeltanoPKICertVerifyCert(hCertificate, utf8Time,
                    flag, out status, out revokeInfo);
            }
            return Interop.WeltanoPKICertVerifyCert(hCertificate, IntPtr.Zero,
                flag, out status, out revokeInfo);
        }
        internal static DateTime WeltanoPKICertGetRevokedCertRevokedTime(IntPtr hRevokedInfo)
        {
            // This native function returns the time string pointer itself rather than a result
            // code, so a zero pointer is the only failure signal and maps to DateTime.MinValue.
            IntPtr utf8Time = Interop.WeltanoPKICertGetRevokedCertRevokedTime(hRevokedInfo);
            if(utf8Time == IntPtr.Zero)
            {
                return DateTime.MinValue;
            }
            try
            {
                // GetDateTime also returns MinValue for malformed text; the string is freed in
                // finally after parsing.
                DateTime ret = GetDateTime(utf8Time);
                return ret;
            }
            finally
            {
                Interop.WeltanoPKICryptoFreeMemory(utf8Time);
            }
        }
        #endregion
    }
}
