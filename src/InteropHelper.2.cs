/*
 * Wraps native PKI calls behind managed signatures: certificate path and revocation checks, Base64
 * streaming, time stamps, enveloped and signed messages, device data reads and writes, and cipher,
 * sign and verify context creation. Most wrappers that take an array, offset and length pass the
 * array itself when offset is zero, and otherwise copy the slice into a fresh array, so native
 * code always sees the data starting at index 0. Native output buffers are read through
 * GetByteArray, GetUtf8String or GetDateTime inside a try block, and the finally passes the
 * pointer to WeltanoPKICryptoFreeMemory. Most native results other than 1 become a PkiException,
 * but some wrappers return the code, null or an empty string instead.
 */
using System;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
	internal partial class InteropHelper
	{

		/// <summary>
		/// 获取时间的UTC格式字符串
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		internal static string GetDateTimeString(System.DateTime time)
		{
			// Converts to UTC so the trailing 'Z' holds. The result takes the form
			// yyyyMMddHHmmssZ, or yyyyMMddHHmmss.fZ up to .fffZ with trailing fraction zeros
			// dropped.
			System.DateTime t = time.ToUniversalTime();
			// The check runs on the value as given, since converting can move it off either
			// extreme. Either extreme means "no time" and yields null.
			if (time == System.DateTime.MaxValue || time == System.DateTime.MinValue)
			{
				return null;
			}
			// Whole seconds get no fraction at all. For example, 0 ms gives yyyyMMddHHmmssZ rather
			// than a ".000" suffix.
			if (t.Millisecond == 0)
			{
				return t.ToString("yyyyMMddHHmmss") + 'Z';
			}
			else
			{
				char[] tmparray = t.ToString("yyyyMMddHHmmss").ToCharArray();
				// 64 chars is well above the longest result: 14 digits, the dot, at most 3
				// fraction digits and 'Z', 19 chars in all.
				char[] buffer = new char[64];

				int i, j;
				for (i = 0; i < tmparray.Length; i++)
					buffer[i] = tmparray[i];
				j = tmparray.Length;
				buffer[j++] = '.';

				int xx;
				// Emits millisecond digits from the hundreds place down and stops once the
				// remainder is zero, so leading zeros are kept and trailing zeros are dropped. For
				// 123 ms it writes 1 (remainder 23), 2 (remainder 3), 3 (remainder 0), giving
				// ".123". For 50 ms it writes 0 then 5, giving ".05". For 500 ms it gives ".5". At
				// most three passes run, because a remainder mod 1 is always zero.
				int aa = 100;
				int bb = t.Millisecond;
				do
				{
					xx = bb / aa;
					buffer[j++] = (char)('0' + xx);
					bb = bb % aa;
					if (bb == 0)
					{
						break;
					}
					aa = aa / 10;
				} while (true);
				buffer[j++] = 'Z';
				// The terminator sits at index j and is not part of the returned string, which
				// takes exactly j chars.
				buffer[j] = '\0';

				return new string(buffer,0,j);
			}
		}
		/// <summary>
		/// 获取 证书路径
		/// </summary>
		/// <param name="hCert"></param>
		/// <returns></returns>
		internal static IntPtr[] WeltanoPKICertGetCertPath(IntPtr hCert)
		{
			IntPtr hStack;
			int count;

			int ret;

			// The native call yields a pointer to count consecutive pointer-sized certificate
			// handles. A result other than 1 returns null rather than throwing.
			ret = Interop.WeltanoPKICertGetCertPath(hCert, out hStack, out count);
			if (ret != 1)
				return null;

			try
			{
				int i, j;
				IntPtr[] array;
				try
				{
					array = new IntPtr[count];
					for (j = 0; j < count; j++)
					{
						// Entry j sits at j times the pointer size. In a 64-bit process, for
						// example, entry 2 starts at byte 16.
						i = j * System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr));
						array[j] = Marshal.ReadIntPtr(hStack, i);
					}
					// On success the handles are not freed here, so they reach the caller inside
					// the array.
					return array;
				}
				catch (System.Exception)
				{
					// If building the array throws, every handle in the native list is released
					// before rethrowing, because the caller receives no array through which to
					// free them.
					IntPtr op;
					for (j = 0; j < count; j++)
					{
						i = j * System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr));
						op = Marshal.ReadIntPtr(hStack, i);
						Interop.WeltanoPKICertFreeCert(op);
					}
					throw;
				}
			}
			finally
			{
				// Frees only the native list holding the pointers. This runs on success and
				// failure alike, after the handles have been read.
				Interop.WeltanoPKICryptoFreeMemory(hStack);
			}
		}
		/// <summary>
		/// 证书CRL验证
		/// </summary>
		/// <param name="hCert"></param>
		/// <param name="crl"></param>
		/// <param name="checkTime"></param>
		/// <param name="status"></param>
		/// <param name="revokeInfo"></param>
		/// <returns></returns>
		internal static int WeltanoPKICertCRLVerifyCert(IntPtr hCert, byte[] crl, string checkTime,
		   out int status, out IntPtr revokeInfo)
		{
			// Covers the whole array. A null crl fails here with NullReferenceException on
			// crl.Length.
			return WeltanoPKICertCRLVerifyCert(hCert, crl, 0, crl.Length, checkTime, out status, out revokeInfo);
		}
		/// <summary>
		/// Returns the native result code as is, with status and revokeInfo coming straight from
		/// the native out parameters. The check time is sent as UTF-8 bytes, or as a null pointer
		/// when checkTime is null.
		/// </summary>
		internal static int WeltanoPKICertCRLVerifyCert(IntPtr hCert, byte[] crl, int offset, int length, string checkTime,
		   out int status, out IntPtr revokeInfo)
		{
			if (checkTime != null)
			{
				byte[] checkTimeArr = Utf8Encode(checkTime);
				if (offset == 0)
					return Interop.WeltanoPKICertCRLVerifyCert(hCert, crl, length, checkTimeArr, out status, out revokeInfo);
				else
				{
					// A non-zero offset copies the slice so it starts at index 0. For example,
					// offset 4 and length 10 send crl[4] through crl[13].
					byte[] tempArray = new byte[length];
					System.Array.Copy(crl, offset, tempArray, 0, length);

					return Interop.WeltanoPKICertCRLVerifyCert(hCert, tempArray, length, checkTimeArr, out status, out revokeInfo);
				}
			}
			else
			{
				if (offset == 0)
					return Interop.WeltanoPKICertCRLVerifyCert(hCert, crl, length, System.IntPtr.Zero, out status, out revokeInfo);
				else
				{
					byte[] temp = new byte[length];
					System.Array.Copy(crl, offset, temp, 0, length);
					return Interop.WeltanoPKICertCRLVerifyCert(hCert, temp, length, IntPtr.Zero, out status, out revokeInfo);
				}
			}
		}
		/// <summary>
		/// 证书 OCSP验证
		/// </summary>
		/// <param name="hCert"></param>
		/// <param name="ocspUrl"></param>
		/// <param name="hOcspCert"></param>
		/// <param name="status"></param>
		/// <param name="revokeInfo"></param>
		/// <returns></returns>
		internal static int WeltanoPKICertOCSPVerifyCert(IntPtr hCert, string ocspUrl, IntPtr hOcspCert,
		   out int status, out IntPtr revokeInfo)
		{
			// The URL crosses as UTF-8 bytes, and the native result code returns unchecked.
			byte[] url = Utf8Encode(ocspUrl);
			return Interop.WeltanoPKICertOCSPVerifyCert(hCert, url, hOcspCert, out status, out revokeInfo);
		}
		/// <summary>
		/// Base64 编码
		/// </summary>
		/// <param name="hBase64"></param>
		/// <param name="inData"></param>
		/// <returns></returns>
		internal static byte[] WeltanoPKICryptoBase64Update(IntPtr hBase64, byte[] inData)
		{
			int ret;
			IntPtr outData;
			int outLength;

			// Sends the whole of inData. The Base64 handle's output is read into a managed array
			// before the finally frees the native buffer.
			ret = Interop.WeltanoPKICryptoBase64Update(hBase64, inData, inData.Length, out outData, out outLength);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKICryptoBase64Update fail");

			try
			{
				return GetByteArray(outData, outLength);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(outData);
			}
		}

		/// <summary>
		/// Slice form of the method above. Offset zero passes inData itself with Length; any other
		/// offset copies the slice first.
		/// </summary>
		internal static byte[] WeltanoPKICryptoBase64Update(IntPtr hBase64, byte[] inData, int offset, int Length)
		{
			int ret;
			IntPtr outData;
			int outLength;

			if (offset == 0)
				ret = Interop.WeltanoPKICryptoBase64Update(hBase64, inData, Length, out outData, out outLength);
			else
			{
				byte[] temp = new byte[Length];
				System.Array.Copy(inData, offset, temp, 0, Length);
				ret = Interop.WeltanoPKICryptoBase64Update(hBase64, temp, Length, out outData, out outLength);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKICryptoBase64Update fail");

			try
			{
				return GetByteArray(outData, outLength);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(outData);
			}
		}

		/// <summary>
		/// Base64 编码
		/// </summary>
		/// <param name="hBase64"></param>
		/// <returns></returns>
		internal static byte[] WeltanoPKICryptoBase64Final(IntPtr hBase64)
		{
			int ret;
			IntPtr outData;
			int outLength;

			// Takes no input. Whatever output the native Final call returns is read and freed
			// under the same rule as the Update results.
			ret = Interop.WeltanoPKICryptoBase64Final(hBase64, out outData, out outLength);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKICryptoBase64Final fail");

			try
			{
				return GetByteArray(outData, outLength);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(outData);
			}
		}

		internal static int WeltanoPKIMsgTimeStampSetTSA(IntPtr hTimeStamp, string tsaUrl)
		{
			// A null URL selects a different native entry point, the default-TSA setter, called
			// with a null pointer.
			if (tsaUrl == null)
			{
				return Interop.WeltanoPKIMsgTimeStampSetDefaultTSA(hTimeStamp, System.IntPtr.Zero);
			}
			byte[] url = Utf8Encode(tsaUrl);
			return Interop.WeltanoPKIMsgTimeStampSetTSA(hTimeStamp, url);
		}

		internal static byte[] WeltanoPKIMsgTimeStampGetTimeStampToken(IntPtr hTimeStamp)
		{
			IntPtr timeStampToken;
			int length;
			// The token bytes are read into a managed array before the native buffer is freed.
			int ret = Interop.WeltanoPKIMsgTimeStampGetTimeStampToken(hTimeStamp, out timeStampToken, out length);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgTimeStampGetTimeStampToken fail");

			try
			{
				return GetByteArray(timeStampToken, length);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(timeStampToken);
			}
		}
		internal static byte[] WeltanoPKIMsgTimeStampGetMessageImprint(IntPtr hTimeStamp)
		{
			IntPtr messageImprint;
			int length;
			int ret = Interop.WeltanoPKIMsgTimeStampGetMessageImprint(hTimeStamp, out messageImprint, out length);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgTimeStampGetMessageImprint fail");

			try
			{
				return GetByteArray(messageImprint, length);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(messageImprint);
			}
		}
		internal static System.DateTime WeltanoPKIMsgTimeStampGetTime(IntPtr hTimeStamp)
		{
			// A null pointer yields DateTime.MinValue, the same value GetDateTimeString treats as
			// no time and turns into null.
			IntPtr gtm = Interop.WeltanoPKIMsgTimeStampGetTime(hTimeStamp);
			if (gtm == System.IntPtr.Zero)
				return System.DateTime.MinValue;
			try
			{
				return GetDateTime(gtm);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(gtm);
			}
		}
		internal static string WeltanoPKIMsgTimeStampGetPolicy(IntPtr hTimeStamp)
		{
			// A null native pointer maps to a null string. Otherwise the UTF-8 text is read before
			// the native buffer is freed.
			IntPtr policy = Interop.WeltanoPKIMsgTimeStampGetPolicy(hTimeStamp);
			if (policy == System.IntPtr.Zero)
				return null;

			try
			{
				return GetUtf8String(policy);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(policy);
			}
		}
		internal static int WeltanoPKIMsgTimeStampSetPolicy(IntPtr hTimeStamp, string policy)
		{
			// The policy crosses as UTF-8 bytes, and the native code returns unchecked.
			byte[] policyArr = Utf8Encode(policy);
			return Interop.WeltanoPKIMsgTimeStampSetPolicy(hTimeStamp, policyArr);
		}
		internal static string WeltanoPKIMsgTimeStampGetSerialNumber(IntPtr hTimeStamp)
		{
			// Follows the same null-to-null and read-then-free rule as the policy getter.
			IntPtr serial = Interop.WeltanoPKIMsgTimeStampGetSerialNumber(hTimeStamp);
			if (serial == System.IntPtr.Zero)
				return null;

			try
			{
				return GetUtf8String(serial);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(serial);
			}
		}
		internal static byte[] WeltanoPKIMsgEnvelopedDataEncryptInit(IntPtr hEnvelopedData)
		{
			IntPtr out0;
			int outlen;
			// Init takes no input but can still return output bytes, which are read and freed like
			// every other native buffer here.
			int ret = Interop.WeltanoPKIMsgEnvelopedDataEncryptInit(hEnvelopedData, out out0, out outlen);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataEncryptInit fail");

			try
			{
				return GetByteArray(out0, outlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out0);
			}
		}

		internal static byte[] WeltanoPKIMsgEnvelopedDataEncryptUpdate(IntPtr hEnvelopedData, byte[] clear, int offset, int length)
		{
			IntPtr out0;
			int outlen;
			int ret;
			// Offset zero passes clear itself with length; other offsets copy the slice into temp
			// first.
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgEnvelopedDataEncryptUpdate(hEnvelopedData, clear, length, out out0, out outlen);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(clear, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgEnvelopedDataEncryptUpdate(hEnvelopedData, temp, length, out out0, out outlen);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataEncryptUpdate fail");

			try
			{
				return GetByteArray(out0, outlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out0);
			}
		}
		internal static byte[] WeltanoPKIMsgEnvelopedDataEncryptFinal(IntPtr hEnvelopedData)
		{
			IntPtr out0;
			int outlen;
			int ret = Interop.WeltanoPKIMsgEnvelopedDataEncryptFinal(hEnvelopedData, out out0, out outlen);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataEncryptFinal fail");

			try
			{
				return GetByteArray(out0, outlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out0);
			}
		}

		internal static byte[] WeltanoPKIMsgEnvelopedDataEncrypt(IntPtr hEnvelopedData, byte[] clear, int offset, int length)
		{
			IntPtr out0;
			int outlen;
			int ret;
			// One-shot encryption of a slice, following the same slice and free rules as the
			// Update form.
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgEnvelopedDataEncrypt(hEnvelopedData, clear, length, out out0, out outlen);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(clear, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgEnvelopedDataEncrypt(hEnvelopedData, temp, length, out out0, out outlen);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataEncrypt fail");

			try
			{
				return GetByteArray(out0, outlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out0);
			}
		}

		internal static byte[] WeltanoPKIMsgEnvelopedDataDecrypt(IntPtr hEnvelopedData, byte[] cipher, int offset, int length)
		{
			IntPtr out0;
			int outlen, ret;
			// One-shot decryption. Unlike the streaming step below, every code other than 1 throws
			// here.
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgEnvelopedDataDecrypt(hEnvelopedData, cipher, length, out out0, out outlen);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(cipher, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgEnvelopedDataDecrypt(hEnvelopedData, temp, length, out out0, out outlen);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataDecrypt fail");

			try
			{
				return GetByteArray(out0, outlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out0);
			}
		}
		internal static byte[] WeltanoPKIMsgEnvelopedDataDecryptUpdate(IntPtr hEnvelopedData, byte[] cipher, int offset, int length)
		{
			IntPtr out0;
			int outlen, ret;
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgEnvelopedDataDecryptUpdate(hEnvelopedData, cipher, length, out out0, out outlen);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(cipher, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgEnvelopedDataDecryptUpdate(hEnvelopedData, temp, length, out out0, out outlen);
			}
			// -95 from the native update returns null rather than throwing. No output is read, so
			// the free in the finally is never reached. Any other code besides 1 throws.
			if (ret == -95)
				return null;

			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataDecryptUpdate fail");

			try
			{
				return GetByteArray(out0, outlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out0);
			}
		}
		internal static int WeltanoPKIMsgEnvelopedDataSetPwd(IntPtr hEnvelopedData, string pwd)
		{
			// The password crosses as UTF-8 bytes, and the native code is handed back to the
			// caller.
			byte[] pwdArr = Utf8Encode(pwd);
			return Interop.WeltanoPKIMsgEnvelopedDataSetPwd(hEnvelopedData, pwdArr);
		}
		internal static string WeltanoPKIMsgSignedDataGetStringAttribute(IntPtr hSignedData, int atrrId, int index)
		{
			IntPtr value;
			// Any code other than 1 gives an empty string, so callers cannot tell a failed read
			// from an empty value.
			int ret = Interop.WeltanoPKIMsgSignedDataGetStringAttribute(hSignedData, atrrId, index, out value);
			if (ret != 1)
				return "";
			try
			{
				return GetUtf8String(value);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(value);
			}
		}
		internal static int WeltanoPKIMsgSignedDataSetStringAttribute(IntPtr hSignedData, int atrrId, int index, string value)
		{
			// The value crosses as UTF-8 bytes, and the native code returns unchecked.
			byte[] val = Utf8Encode(value);
			return Interop.WeltanoPKIMsgSignedDataSetStringAttribute(hSignedData, atrrId, index, val);
		}

		internal static int WeltanoPKIMsgSignedDataSetSignCert(IntPtr hSignedData, IntPtr cert, string pwd)
		{
			// A null password selects the WithoutPwd entry point with a null pointer, rather than
			// encoding a password.
			if (pwd == null)
			{
				return Interop.WeltanoPKIMsgSignedDataSetSignCertWithoutPwd(hSignedData, cert, System.IntPtr.Zero);
			}
			byte[] p = Utf8Encode(pwd);
			return Interop.WeltanoPKIMsgSignedDataSetSignCert(hSignedData, cert, p);
		}
		internal static byte[] WeltanoPKIMsgSignedDataSign(IntPtr hSignedData, byte[] tbs, int offset, int length)
		{
			IntPtr signature;

			int signatureLength;
			int ret;
			// A null tbs sends a null pointer with length 0 and ignores offset and length.
			// Otherwise the usual offset rule applies.
			if (tbs == null)
				ret = Interop.WeltanoPKIMsgSignedDataSign(hSignedData, System.IntPtr.Zero, 0, out signature, out signatureLength);
			else if (offset == 0)
				ret = Interop.WeltanoPKIMsgSignedDataSign(hSignedData, tbs, length, out signature, out signatureLength);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(tbs, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgSignedDataSign(hSignedData, temp, length, out signature, out signatureLength);
			}

			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataSign fail");
			try
			{
				return GetByteArray(signature, signatureLength);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(signature);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataCountersign(IntPtr hSignedData, int index, int algo, IntPtr cert, string pwd)
		{
			int ret;
			IntPtr ret_value;
			int ret_len;
			// A null pwd selects the WithoutPwd variant. index, algo and cert pass through
			// unchanged either way.
			if (pwd == null)
			{
				ret = Interop.WeltanoPKIMsgSignedDataCountersignWithoutPwd(hSignedData, index, algo, cert, System.IntPtr.Zero, out ret_value, out ret_len);
			}
			else
			{
				byte[] pw = Utf8Encode(pwd);
				ret = Interop.WeltanoPKIMsgSignedDataCountersign(hSignedData, index, algo, cert, pw, out ret_value, out ret_len);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataCountersign fail");

			try
			{
				return GetByteArray(ret_value, ret_len);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(ret_value);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataSignWithTimeStamp(IntPtr hSignedData, string tsaName, byte[] tbs, int offset, int length)
		{
			int ret;
			IntPtr ret_value;
			int ret_len;
			// Four paths come from two choices. tsaName, either null or UTF-8 encoded, picks the
			// entry point. tbs being null, at offset zero or at another offset picks how data is
			// sent, as in WeltanoPKIMsgSignedDataSign.
			if (tsaName == null)
			{
				if (tbs == null)
					ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStampWithoutTsaName(hSignedData, System.IntPtr.Zero, System.IntPtr.Zero, 0, out ret_value, out ret_len);
				else if (offset == 0)
					ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStampWithoutTsaName(hSignedData, System.IntPtr.Zero, tbs, length, out ret_value, out ret_len);
				else
				{
					byte[] temp = new byte[length];
					System.Array.Copy(tbs, offset, temp, 0, length);
					ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStampWithoutTsaName(hSignedData, System.IntPtr.Zero, temp, length, out ret_value, out ret_len);
				}
			}
			else
			{
				byte[] name = Utf8Encode(tsaName);
				if (tbs == null)
					ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStamp(hSignedData, name, System.IntPtr.Zero, 0, out ret_value, out ret_len);
				else if (offset == 0)
					ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStamp(hSignedData, name, tbs, length, out ret_value, out ret_len);
				else
				{
					byte[] temp = new byte[length];
					System.Array.Copy(tbs, offset, temp, 0, length);
					ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStamp(hSignedData, name, temp, length, out ret_value, out ret_len);
				}
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataSignWithTimeStamp fail");

			try
			{
				return GetByteArray(ret_value, ret_len);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(ret_value);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataSignInit(IntPtr hSignedData)
		{
			int ret;
			IntPtr value;
			int ret_len;
			// Each stage of the streaming sign can return output bytes, which are read and freed
			// at once.
			ret = Interop.WeltanoPKIMsgSignedDataSignInit(hSignedData, out value, out ret_len);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataSignInit fail");
			try
			{
				return GetByteArray(value, ret_len);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(value);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataSignUpdate(IntPtr hSignedData, byte[] tbs, int offset, int length)
		{
			int ret;
			IntPtr value;
			int ret_len;
			// Offset zero passes tbs directly; other offsets copy the slice into temp.
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgSignedDataSignUpdate(hSignedData, tbs, length, out value, out ret_len);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(tbs, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgSignedDataSignUpdate(hSignedData, temp, length, out value, out ret_len);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataSignUpdate fail");
			try
			{
				return GetByteArray(value, ret_len);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(value);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataSignFinal(IntPtr hSignedData)
		{
			int ret;
			IntPtr value;
			int ret_len;
			ret = Interop.WeltanoPKIMsgSignedDataSignFinal(hSignedData, out value, out ret_len);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataSignFinal fail");
			try
			{
				return GetByteArray(value, ret_len);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(value);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataSignWithTimeStampFinal(IntPtr hSignedData, string tsaName)
		{
			int ret;
			IntPtr value;
			int ret_len;
			// A null tsaName selects the WithoutTsaName entry with a null pointer; otherwise the
			// name crosses as UTF-8.
			if (tsaName == null)
			{
				ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStampFinalWithoutTsaName(hSignedData, System.IntPtr.Zero, out value, out ret_len);
			}
			else
			{
				byte[] name = Utf8Encode(tsaName);
				ret = Interop.WeltanoPKIMsgSignedDataSignWithTimeStampFinal(hSignedData, name, out value, out ret_len);
			}
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataSignWithTimeStampFinal fail");
			try
			{
				return GetByteArray(value, ret_len);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(value);
			}
		}
		internal static int WeltanoPKIMsgSignedDataVerify(IntPtr hSignedData, byte[] signature, int offset, int length, out byte[] tbsArray)
		{
			int ret;
			IntPtr tbs;
			int tbslen;
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgSignedDataVerify(hSignedData, signature, length, out tbs, out tbslen);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(signature, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgSignedDataVerify(hSignedData, temp, length, out tbs, out tbslen);
			}
			// Codes 1 and -32 both count as carrying output. tbsArray is filled from native
			// memory, and the code is returned so the caller can tell the two apart. Any other
			// code returns with tbsArray null and nothing freed.
			if (ret != 1 && ret != -32)
			{
				tbsArray = null;
				return ret;
			}

			try
			{
				tbsArray = GetByteArray(tbs, tbslen);
				return ret;
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(tbs);
			}
		}
		internal static byte[] WeltanoPKIMsgSignedDataVerifyUpdate(IntPtr hSignedData, byte[] signature, int offset, int length)
		{
			int ret;
			IntPtr out1;
			int retlen;
			if (offset == 0)
				ret = Interop.WeltanoPKIMsgSignedDataVerifyUpdate(hSignedData, signature, length, out out1, out retlen);
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(signature, offset, temp, 0, length);
				ret = Interop.WeltanoPKIMsgSignedDataVerifyUpdate(hSignedData, temp, length, out out1, out retlen);
			}
			// Unlike the one-shot verify, every code other than 1 throws here.
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataVerifyUpdate fail");

			try
			{
				return GetByteArray(out1, retlen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(out1);
			}
		}
		internal static int WeltanoPKICryptoGetDataLength(IntPtr hDevice, int dataId)
		{
			int ret, len;
			// The length arrives through the out parameter and is returned only when the call
			// yields 1.
			ret = Interop.WeltanoPKICryptoGetDataLength(hDevice, dataId, out len);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKICryptoGetDataLength fail");
			return len;
		}
		internal static int WeltanoPKICryptoReadData(IntPtr hDevice, int dataId, byte[] data, int offset, int length)
		{
			int ret, len;
			// Offset zero reads straight into data, up to length bytes.
			if (offset == 0)
			{
				ret = Interop.WeltanoPKICryptoReadData(hDevice, dataId, data, length, out len);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoReadData fail");

				return len;
			}
			else
			{
				// Other offsets read into temp of size length, then copy only len bytes, the count
				// the native call reports, into data at offset. Asking for 100 and getting 40, for
				// example, fills data[offset] through data[offset+39].
				byte[] temp = new byte[length];
				ret = Interop.WeltanoPKICryptoReadData(hDevice, dataId, temp, length, out len);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoReadData fail");

				System.Array.Copy(temp, 0, data, offset, len);
				return len;
			}
		}
		/// <summary>
		/// Same as the overload above, except that dataOffset goes to the Ex entry point unchanged,
		/// while offset only places bytes within data.
		/// </summary>
		internal static int WeltanoPKICryptoReadData(IntPtr hDevice, int dataId, int dataOffset, byte[] data, int offset, int length)
		{
			int ret, len;
			if (offset == 0)
			{
				ret = Interop.WeltanoPKICryptoReadDataEx(hDevice, dataId, dataOffset, data, length, out len);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoReadDataEx fail");

				return len;
			}
			else
			{
				byte[] temp = new byte[length];
				ret = Interop.WeltanoPKICryptoReadDataEx(hDevice, dataId, dataOffset, temp, length, out len);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoReadDataEx fail");

				System.Array.Copy(temp, 0, data, offset, len);
				return len;
			}
		}
		internal static void WeltanoPKICryptoWriteData(IntPtr hDevice, int dataId, byte[] data, int offset, int length)
		{
			int ret;
			if (offset == 0)
			{
				// Writes throw on any code other than 1 and return nothing.
				ret = Interop.WeltanoPKICryptoWriteData(hDevice, dataId, data, length);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoWriteData fail");
			}
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(data, offset, temp, 0, length);
				ret = Interop.WeltanoPKICryptoWriteData(hDevice, dataId, temp, length);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoWriteData fail");

			}
		}
		/// <summary>
		/// dataOffset goes to WriteDataEx unchanged; offset only selects the source slice.
		/// </summary>
		internal static void WeltanoPKICryptoWriteData(IntPtr hDevice, int dataId, int dataOffset, byte[] data, int offset, int length)
		{
			int ret;
			if (offset == 0)
			{
				ret = Interop.WeltanoPKICryptoWriteDataEx(hDevice, dataId, dataOffset, data, length);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoWriteDataEx fail");
			}
			else
			{
				byte[] temp = new byte[length];
				System.Array.Copy(data, offset, temp, 0, length);
				ret = Interop.WeltanoPKICryptoWriteDataEx(hDevice, dataId, dataOffset, temp, length);
				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKICryptoWriteDataEx fail");
			}
		}
		internal static byte[] WeltanoPKICryptoExportKeypair(IntPtr hKeypair)
		{
			int ret;
			IntPtr retPtr;
			int retPtrLen;
			// The exported bytes are read into a managed array before the native buffer is freed.
			ret = Interop.WeltanoPKICryptoExportKeypair(hKeypair, out retPtr, out retPtrLen);
			if (ret != 1)
				throw new PkiException(ret, "WeltanoPKICryptoExportKeypair fail");
			try
			{
				return GetByteArray(retPtr, retPtrLen);
			}
			finally
			{
				Interop.WeltanoPKICryptoFreeMemory(retPtr);
			}
		}
		internal static IntPtr WeltanoPKICryptoNewCipherEcb(Device device, bool enc, int algo, byte[] key)
		{
			// A null device selects the device-less native constructor; otherwise the device's
			// Handle is passed. enc maps to 1 or 0, and ECB gets a null pointer where the IV would
			// go. The handle is returned unchecked.
			if (device == null)
				return Interop.WeltanoPKICryptoGetCipherHandle((enc == true ? 1 : 0), algo, key, key.Length, System.IntPtr.Zero);

			return Interop.WeltanoPKICryptoNewCipher(device.Handle, (enc == true ? 1 : 0), algo, key, key.Length, System.IntPtr.Zero);

		}
		internal static IntPtr WeltanoPKICryptoNewCipherCbc(Device device, bool enc, int algo, byte[] key, byte[] iv)
		{
			// iv is passed as given, with no length check here.
			if (device == null)
				return Interop.WeltanoPKICryptoGetCipherCBC((enc == true ? 1 : 0), algo, key, key.Length, iv);

			return Interop.WeltanoPKICryptoNewCipherCBC(device.Handle, (enc == true ? 1 : 0), algo, key, key.Length, iv);

		}
		internal static IntPtr WeltanoPKICryptoNewCipherCtr(Device device, bool enc, int algo, byte[] key, CtrParam param)
		{
			// param is a local copy passed by reference to the native call.
			if (device == null)
				return Interop.WeltanoPKICryptoGetCipherCTR((enc == true ? 1 : 0), algo, key, key.Length, ref param);

			return Interop.WeltanoPKICryptoNewCipherCTR(device.Handle, (enc == true ? 1 : 0), algo, key, key.Length, ref param);

		}
		internal static IntPtr WeltanoPKICryptoNewRc2Ecb(Device device, bool enc, int algo, byte[] key, int effkeybits)
		{
			// effkeybits is copied to a local so that it can be passed by reference.
			int i = effkeybits;
			if (device == null)
				return Interop.WeltanoPKICryptoGetRc2Ecb((enc == true ? 1 : 0), algo, key, key.Length, ref i);

			return Interop.WeltanoPKICryptoNewRc2Ecb(device.Handle, (enc == true ? 1 : 0), algo, key, key.Length, ref i);
		}
		internal static IntPtr WeltanoPKICryptoNewRc2Cbc(Device device, bool enc, int algo, byte[] key, int effkeybits, byte[] iv)
		{
			// The IV is copied into a fresh 8-byte array in the parameter struct. An iv shorter
			// than 8 bytes makes Array.Copy throw ArgumentException, and bytes beyond the eighth
			// are ignored.
			RC2CbcParam p;
			p.effectiveKeyBits = effkeybits;
			p.iv = new byte[8];
			System.Array.Copy(iv, p.iv, 8);
			if (device == null)
				return Interop.WeltanoPKICryptoGetRc2Cbc((enc == true ? 1 : 0), algo, key, key.Length, ref p);

			return Interop.WeltanoPKICryptoNewRc2Cbc(device.Handle, (enc == true ? 1 : 0), algo, key, key.Length, ref p);
		}
		internal static IntPtr WeltanoPKICryptoNewSign(IntPtr hKeypair, int algo, int mgfalgo, int saltlen, int hashalgo)
		{
			// Packs mgfalgo, saltlen and hashalgo into a PSSParam, which is passed by reference
			// together with algo.
			PSSParam param;
			param.mgfalgo = mgfalgo;
			param.saltlen = saltlen;
			param.hashalgo = hashalgo;
			return Interop.WeltanoPKICryptoNewSign(hKeypair, algo, ref param);
		}
		internal static IntPtr WeltanoPKICryptoNewVerify(IntPtr hPublicKey, int algo, int mgfalgo, int saltlen, int hashalgo)
		{
			// Same packing as the sign form, but for a public-key verify context.
			PSSParam param;
			param.mgfalgo = mgfalgo;
			param.saltlen = saltlen;
			param.hashalgo = hashalgo;
			return Interop.WeltanoPKICryptoNewVerify(hPublicKey, algo, ref param);
		}

		internal static IntPtr WeltanoPKICryptoNewSign(IntPtr hKeypair, int algo, byte[] id)
		{
			SM2SignParam param = new SM2SignParam();
			// The id bytes are copied into natively allocated memory. If the allocation fails, a
			// null handle is returned without calling the constructor.
			param.id = Interop.WeltanoPKICryptoAllocMemory(id.Length);
			if (param.id == System.IntPtr.Zero)
				return System.IntPtr.Zero;
			System.Runtime.InteropServices.Marshal.Copy(id, 0, param.id, id.Length);
			// idbits is the id length in bits; a 16-byte id, for example, gives 128.
			param.idbits = id.Length * 8;
			IntPtr hctx = Interop.WeltanoPKICryptoNewSign(hKeypair, algo, ref param);
			// The native id buffer is freed right after the call, whether or not a context was
			// created.
			Interop.WeltanoPKICryptoFreeMemory(param.id);
			return hctx;
		}
		internal static IntPtr WeltanoPKICryptoNewVerify(IntPtr hPublicKey, int algo, byte[] id)
		{
			SM2SignParam param = new SM2SignParam();
			// Mirrors the sign form: allocate, copy the id, set its bit length, call, then free
			// the buffer.
			param.id = Interop.WeltanoPKICryptoAllocMemory(id.Length);
			if (param.id == System.IntPtr.Zero)
				return System.IntPtr.Zero;
			System.Runtime.InteropServices.Marshal.Copy(id, 0, param.id, id.Length);
			param.idbits = id.Length * 8;
			IntPtr hctx = Interop.WeltanoPKICryptoNewVerify(hPublicKey, algo, ref param);
			Interop.WeltanoPKICryptoFreeMemory(param.id);
			return hctx;
		}
	}
}
