/*
 * Wraps calls into the native PKI library for Authenticode signing, building and parsing S/MIME
 * entities, signing and encrypting them, Base64, quoted-printable and header-extension coding,
 * revocation data and a key-derivation call. Managed strings and byte ranges are turned into UTF-8
 * arrays or into native buffers from WeltanoPKICryptoAllocMemory. Native results are copied into
 * managed arrays or strings, and then the native buffers are released with
 * WeltanoPKICryptoFreeMemory. Most calls treat a return of 1 as success and turn any other status
 * into a PkiException that carries that code. Native handles such as MIME, signed-data and
 * enveloped-data handles pass through unchanged, and the caller owns them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Weltano.Pki
{
	internal partial class InteropHelper
	{
		/// <summary>
		/// Signs the file in place through the native library. The three optional strings become
		/// native UTF-8 buffers, and a null string stays a zero pointer. Each pointer is assigned
		/// as soon as its buffer exists, so the finally block frees whatever was allocated, even
		/// when a later allocation or the signing call throws.
		/// </summary>
		internal static void WeltanoPKIMsgAuthenticodeSign(string fileName, int flag, int hashAlgo,
			int signAlgo, IntPtr cert, IntPtr[] otherCerts, string description, string publisherUrl,
			string tsaUrl)
		{
			int ret;
			IntPtr pDesc = IntPtr.Zero;
			IntPtr pPubUrl = IntPtr.Zero;
			IntPtr pTsaUrl = IntPtr.Zero;

			try {
				pDesc = String2IntPtr(description);
				pPubUrl = String2IntPtr(publisherUrl);
				pTsaUrl = String2IntPtr(tsaUrl);

				// A null certificate list goes to the native side as a zero pointer with a count
				// of 0. Otherwise the array is passed with its length as the count.
				if (otherCerts == null) {
					ret = Interop.WeltanoPKIMsgAuthenticodeSign(fileName, flag, hashAlgo,
						signAlgo, cert, IntPtr.Zero, 0, pDesc, pPubUrl, pTsaUrl, IntPtr.Zero);
				}
				else {
					ret = Interop.WeltanoPKIMsgAuthenticodeSign(fileName, flag, hashAlgo,
						signAlgo, cert, otherCerts, otherCerts.Length, pDesc, pPubUrl, pTsaUrl,
						IntPtr.Zero);
				}

				if (ret != 1)
					throw new PkiException(ret, "WeltanoPKIMsgAuthenticodeSign Fail");
			}
			finally {
				if (pDesc != IntPtr.Zero) {
					Interop.WeltanoPKICryptoFreeMemory(pDesc);
				}

				if (pPubUrl != IntPtr.Zero) {
					Interop.WeltanoPKICryptoFreeMemory(pPubUrl);
				}

				if (pTsaUrl != IntPtr.Zero) {
					Interop.WeltanoPKICryptoFreeMemory(pTsaUrl);
				}
			}
		}

		/// <summary>
		/// Returns a native copy of the UTF-8 bytes that the caller must free with
		/// WeltanoPKICryptoFreeMemory; null maps to a zero pointer so optional strings can be
		/// passed through.
		/// </summary>
		private static IntPtr String2IntPtr(string str)
		{
			// Null gives IntPtr.Zero, and the callers' cleanup code already skips zero pointers.
			if (str == null) {
				return IntPtr.Zero;
			}

			byte[] bt = Utf8Encode(str);

			// The native buffer is exactly as long as the encoded array. From here on the caller
			// owns it and must free it.
			IntPtr ptr = Interop.WeltanoPKICryptoAllocMemory(bt.Length);
			if (ptr == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory Fail");
			}

			Marshal.Copy(bt, 0, ptr, bt.Length);

			return ptr;
		}

		/// <summary>
		/// The exported data is copied into a managed array first. The native buffer is freed in
		/// the finally block only after the return value has been evaluated. When the status is not
		/// 1, nothing is freed, because no output buffer is used.
		/// </summary>
		internal static byte[] WeltanoPKICertExportP7c(IntPtr store)
		{
			IntPtr pOutData;
			int outDataLen;
			int ret = Interop.WeltanoPKICertExportP7c(store, out pOutData, out outDataLen);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKICertExportP7c Fail");
			}

			try {
				return GetByteArray(pOutData, outDataLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
			}
		}

		internal static void WeltanoPKIMsgMimeAddHeaderString(IntPtr hMime, int pos, string header)
		{
			int ret;
			byte[] bHeader = Utf8Encode(header);

			ret = Interop.WeltanoPKIMsgMimeAddHeaderString(hMime, pos, bHeader);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeAddHeaderString fail");
			}
		}

		/// <summary>
		/// Adds a header that has no parameters, so a zero pointer and a count of 0 take the place
		/// of the parameter list.
		/// </summary>
		internal static void WeltanoPKIMsgMimeAddHeader(IntPtr hMime, int pos, string name, string value)
		{
			int ret;
			byte[] bName = Utf8Encode(name);
			byte[] bValue = Utf8Encode(value);

			ret = Interop.WeltanoPKIMsgMimeAddHeader(hMime, pos, bName, bValue, IntPtr.Zero, 0);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeAddHeader fail");
			}
		}

		/// <summary>
		/// Each parameter is copied into its own native buffer, and the native call receives that
		/// array of pointers. A null param array fails at param.Length before anything is
		/// allocated.
		/// </summary>
		internal static void WeltanoPKIMsgMimeAddHeader(IntPtr hMime, int pos, string name,
			string value, string[] param)
		{
			int ret;
			byte[] bName = Utf8Encode(name);
			byte[] bValue = Utf8Encode(value);

			int paramLen = param.Length;
			IntPtr[] pParams = new IntPtr[paramLen];
			// 首先申请内存和复制数据
			for (int i = 0; i < paramLen; i++) {
				byte[] buf = Utf8Encode(param[i]);

				pParams[i] = Interop.WeltanoPKICryptoAllocMemory(buf.Length);
				// If an allocation fails partway through, the buffers for entries 0..i-1 are
				// released before the throw, so nothing is left behind.
				if (pParams[i] == IntPtr.Zero) {
					// 申请内存失败，要释放之前分配的内存
					for (int j = 0; j < i; j++) {
						Interop.WeltanoPKICryptoFreeMemory(pParams[j]);
					}

					throw new PkiException(0,
						"WeltanoPKICryptoAllocMemory Fail");
				}

				Marshal.Copy(buf, 0, pParams[i], buf.Length);
			}

			// The parameter buffers are released right after the call and before ret is checked,
			// so a failed call leaves no native memory behind.
			ret = Interop.WeltanoPKIMsgMimeAddHeader(hMime, pos, bName, bValue, pParams, paramLen);

			// 调用之后，释放申请的内存
			for (int j = 0; j < paramLen; j++) {
				Interop.WeltanoPKICryptoFreeMemory(pParams[j]);
			}

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeAddHeader fail");
			}
		}

		internal static void WeltanoPKIMsgMimeSetBody(IntPtr hMime, string body)
		{
			int ret;
			byte[] bBody = Utf8Encode(body);

			// The length passed is one less than the encoded array, so the array's last byte is
			// not part of the body length.
			ret = Interop.WeltanoPKIMsgMimeSetBody(hMime, bBody, bBody.Length - 1);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeSetBody fail");
			}
		}

		internal static void WeltanoPKIMsgMimeSetBody(IntPtr hMime, byte[] body, int offset, int length)
		{
			int ret;

			// With offset 0 the array is passed straight through, and the native side reads its
			// first length bytes. With any other offset the slice is copied into a new array
			// first. The same pattern appears in the Base64, KDF and OCSP wrappers below.
			if (offset == 0) {
				ret = Interop.WeltanoPKIMsgMimeSetBody(hMime, body, length);
			}
			else {
				byte[] buf = new byte[length];
				Array.Copy(body, offset, buf, 0, length);

				ret = Interop.WeltanoPKIMsgMimeSetBody(hMime, buf, length);
			}

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeSetBody fail");
			}
		}

		internal static void WeltanoPKIMsgMimeSetBoundary(IntPtr hMime, string boundary)
		{
			int ret;
			byte[] bBoundary = Utf8Encode(boundary);

			ret = Interop.WeltanoPKIMsgMimeSetBoundary(hMime, bBoundary);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeSetBoundary fail");
			}
		}

		/// <summary>
		/// Serializes the MIME handle to bytes. The native output is copied and then freed, as in
		/// the other byte-returning wrappers.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeEncode(IntPtr hMime)
		{
			int ret;
			IntPtr pOutData;
			int outDataLen;
			ret = Interop.WeltanoPKIMsgMimeEncode(hMime, out pOutData, out outDataLen);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeEncode fail");
			}

			try {
				return GetByteArray(pOutData, outDataLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
			}
		}

		/// <summary>
		/// Returns a new native handle for the signed entity. The bool is sent as 1 or 0.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgMimeSign(IntPtr hMime, IntPtr hSignedData, bool detached)
		{
			int ret;
			IntPtr hOutData;
			ret = Interop.WeltanoPKIMsgMimeSign(hMime, hSignedData, detached ? 1 : 0, out hOutData);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeSign fail");
			}

			return hOutData;
		}

		/// <summary>
		/// Returns a new native handle for the encrypted entity, and the caller takes ownership of
		/// it.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgMimeEncrypt(IntPtr hMime, IntPtr hEnvelopedData)
		{
			int ret;
			IntPtr hOutData;
			ret = Interop.WeltanoPKIMsgMimeEncrypt(hMime, hEnvelopedData, out hOutData);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeEncrypt fail");
			}

			return hOutData;
		}

		/// <summary>
		/// The input range is copied into a temporary native buffer, which is freed as soon as
		/// decoding returns. The returned handle is not checked, so callers get whatever the native
		/// decoder produced.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgDecodeMime(byte[] buf, int offset, int len)
		{
			IntPtr data = Interop.WeltanoPKICryptoAllocMemory(len);
			if (data == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory fail");
			}

			Marshal.Copy(buf, offset, data, len);

			IntPtr hMime = Interop.WeltanoPKIMsgDecodeMime(data, len);
			Interop.WeltanoPKICryptoFreeMemory(data);
			return hMime;
		}

		internal static string[] WeltanoPKIMsgMimeGetHeaderString(IntPtr hMime)
		{
			// The header count comes from the native side, and each header string is fetched by
			// index.
			int headerCount = Interop.WeltanoPKIMsgMimeGetHeaderCount(hMime);
			string[] headers = new string[headerCount];

			for (int i = 0; i < headerCount; i++) {
				IntPtr pTmp = Interop.WeltanoPKIMsgMimeGetHeaderString(hMime, i);
				// A zero pointer for any index aborts the loop. Strings already converted were
				// freed on earlier iterations, so nothing leaks.
				if (pTmp == IntPtr.Zero) {
					throw new PkiException(0,
						"WeltanoPKIMsgMimeGetHeaderString fail");
				}

				try {
					headers[i] = GetUtf8String(pTmp);
				}
				finally {
					Interop.WeltanoPKICryptoFreeMemory(pTmp);
				}
			}

			return headers;
		}

		internal static byte[] WeltanoPKIMsgMimeGetBodyData(IntPtr hMime)
		{
			int ret;
			IntPtr pBuf;
			int nBufLen;
			ret = Interop.WeltanoPKIMsgMimeGetBody(hMime, out pBuf, out nBufLen);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeGetBody fail");
			}

			try {
				return GetByteArray(pBuf, nBufLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pBuf);
			}
		}

		/// <summary>
		/// Decodes the raw body bytes with the charset named by the caller. Encoding.GetEncoding
		/// throws if that name is not known.
		/// </summary>
		internal static string WeltanoPKIMsgMimeGetBody(IntPtr hMime, string charset)
		{
			byte[] bodyBuf = WeltanoPKIMsgMimeGetBodyData(hMime);
			Encoding enc = Encoding.GetEncoding(charset);
			return enc.GetString(bodyBuf);
		}

		internal static string WeltanoPKIMsgMimeGetBoundary(IntPtr hMime)
		{
			IntPtr pTmp = Interop.WeltanoPKIMsgMimeGetBoundary(hMime);
			if (pTmp == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKIMsgMimeGetBoundary fail");
			}

			try {
				return GetUtf8String(pTmp);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pTmp);
			}
		}

		/// <summary>
		/// A negative count is treated as a failure, and a count of zero gives an empty array.
		/// </summary>
		internal static Smime[] WeltanoPKIMsgMimeGetSubEntity(IntPtr hMime)
		{
			int count = Interop.WeltanoPKIMsgMimeGetSubEntityCount(hMime);
			if (count < 0) {
				throw new PkiException(0,
					"WeltanoPKIMsgMimeGetSubEntity fail");
			}

			Smime[] subEntity = new Smime[count];

			for (int i = 0; i < count; i++) {
				IntPtr pTmp = Interop.WeltanoPKIMsgMimeGetSubEntity(hMime, i);
				if (pTmp == IntPtr.Zero) {
					throw new PkiException(0,
						"WeltanoPKIMsgMimeGetSubEntity fail");
				}

				// Each sub-entity handle is handed to a Smime object. If that constructor throws,
				// the handle is released here. Entries wrapped on earlier iterations are not
				// released by this method.
				try {
					subEntity[i] = new Smime(pTmp);
				}
				catch (Exception e) {
					Interop.WeltanoPKIMsgFreeMime(pTmp);
					throw e;
				}
			}

			return subEntity;
		}

		/// <summary>
		/// Any nonzero return means the entity is signed, and only then does isDetached decide
		/// detached. An unsigned entity reports detached as false.
		/// </summary>
		internal static bool WeltanoPKIMsgMimeIsSign(IntPtr hMime, out bool detached)
		{
			int ret, isDetached;
			ret = Interop.WeltanoPKIMsgMimeIsSign(hMime, out isDetached);
			if (ret != 0) {
				if (isDetached != 0) {
					detached = true;
				}
				else {
					detached = false;
				}

				return true;
			}

			detached = false;
			return false;
		}

		/// <summary>
		/// Any nonzero native result counts as encrypted.
		/// </summary>
		internal static bool WeltanoPKIMsgMimeIsEncrypt(IntPtr hMime)
		{
			int ret = Interop.WeltanoPKIMsgMimeIsEncrypt(hMime);
			if (ret != 0) {
				return true;
			}
			else {
				return false;
			}
		}

		/// <summary>
		/// Only a return of 0 counts as failure here, unlike the wrappers that require exactly 1.
		/// The to-be-signed bytes are copied out and their native buffer is freed. The handle in
		/// ptr goes back to the caller untouched.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgMimeVerify(IntPtr hMime, IntPtr cert, out bool detached,
			out byte[] tbs)
		{
			int ret, isDetached, tbsLength;

			IntPtr pTbsBuf;
			IntPtr ptr;

			ret = Interop.WeltanoPKIMsgMimeVerify(hMime, cert, out isDetached, out pTbsBuf,
				out tbsLength, out ptr);
			if (ret == 0) {
				throw new PkiException(0,
					"WeltanoPKIMsgMimeVerify fail");
			}

			if (isDetached != 0) {
				detached = true;
			}
			else {
				detached = false;
			}

			try {
				tbs = GetByteArray(pTbsBuf, tbsLength);
				return ptr;
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pTbsBuf);
			}
		}

		/// <summary>
		/// Only 0 counts as failure. The decrypted bytes are copied and freed, and the
		/// enveloped-data handle goes back to the caller through the out parameter.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeDecrypt(IntPtr hMime, IntPtr hDevice, IntPtr cert,
			out IntPtr hEnvelopedData)
		{
			int ret;
			IntPtr pBuf;
			int bufLen;

			ret = Interop.WeltanoPKIMsgMimeDecrypt(hMime, hDevice, cert, out pBuf, out bufLen,
				out hEnvelopedData);
			if (ret == 0) {
				throw new PkiException(0,
					"WeltanoPKIMsgMimeDecrypt fail");
			}

			try {
				return GetByteArray(pBuf, bufLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pBuf);
			}
		}

		/// <summary>
		/// The input range is staged in native memory. That buffer is freed right after the call
		/// and before the status check, so it is released on both success and failure.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeQuotedPrintableEncode(byte[] buf, int offset, int len)
		{
			IntPtr data = Interop.WeltanoPKICryptoAllocMemory(len);
			if (data == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory fail");
			}

			Marshal.Copy(buf, offset, data, len);

			IntPtr pOutData;
			int outLen;
			int ret = Interop.WeltanoPKIMsgMimeQuotedPrintableEncode(data, len, out pOutData,
				out outLen);
			Interop.WeltanoPKICryptoFreeMemory(data);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeQuotedPrintableEncode fail");
			}

			try {
				return GetByteArray(pOutData, outLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
			}
		}

		/// <summary>
		/// Works like the encode wrapper. The staging buffer is freed straight after the call, and
		/// the output is copied and then freed.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeQuotedPrintableDecode(byte[] buf, int offset, int len)
		{
			IntPtr data = Interop.WeltanoPKICryptoAllocMemory(len);
			if (data == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory fail");
			}

			Marshal.Copy(buf, offset, data, len);

			IntPtr pOutData;
			int outLen;
			int ret;
			ret = Interop.WeltanoPKIMsgMimeQuotedPrintableDecode(data, len, out pOutData, out outLen);
			Interop.WeltanoPKICryptoFreeMemory(data);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeQuotedPrintableDecode fail");
			}

			try {
				return GetByteArray(pOutData, outLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
			}
		}

		/// <summary>
		/// The charset name goes over as UTF-8 bytes, and the data range is staged in native
		/// memory. Encode is passed through as an integer chosen by the caller.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeHeaderExtsEncode(string charset, int encode, byte[] buf,
			int offset, int len)
		{
			byte[] bCharset = Utf8Encode(charset);

			IntPtr data = Interop.WeltanoPKICryptoAllocMemory(len);
			if (data == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory fail");
			}

			Marshal.Copy(buf, offset, data, len);

			IntPtr pOutData;
			int outLen;
			int ret = Interop.WeltanoPKIMsgMimeHeaderExtsEncode(bCharset, encode, data, len,
				out pOutData, out outLen);
			Interop.WeltanoPKICryptoFreeMemory(data);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeHeaderExtsEncode fail");
			}

			try {
				return GetByteArray(pOutData, outLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
			}
		}

		/// <summary>
		/// The native call returns two separate buffers, the charset name and the decoded bytes.
		/// The finally block frees both after they have been converted.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeHeaderExtsDecode(byte[] buf, int offset, int len,
			out string charset, out int encode)
		{
			IntPtr data = Interop.WeltanoPKICryptoAllocMemory(len);
			if (data == IntPtr.Zero) {
				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory fail");
			}

			Marshal.Copy(buf, offset, data, len);

			IntPtr pOutData;
			int outLen;

			IntPtr pCharset;
			int ret = Interop.WeltanoPKIMsgMimeHeaderExtsDecode(data, len, out pCharset, out encode,
				out pOutData, out outLen);

			Interop.WeltanoPKICryptoFreeMemory(data);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeHeaderExtsDecode fail");
			}

			try {
				charset = GetUtf8String(pCharset);
				return GetByteArray(pOutData, outLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
				Interop.WeltanoPKICryptoFreeMemory(pCharset);
			}
		}

		/// <summary>
		/// Reads one header by index. The native side returns the name, the value and an array of
		/// pointers to parameter strings, along with their count.
		/// </summary>
		internal static void WeltanoPKIMsgMimeGetHeader(IntPtr hMime, int index, out string name,
			out string value, out string[] param)
		{
			int ret;
			IntPtr pName, pValue, pParam;
			int paramNum;

			ret = Interop.WeltanoPKIMsgMimeGetHeader(hMime, index, out pName, out pValue,
				out pParam, out paramNum);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeGetHeader fail");
			}

			int offset;
			int i;
			IntPtr pTmp;
			try {
				name = GetUtf8String(pName);
				value = GetUtf8String(pValue);
				if (pParam == IntPtr.Zero || paramNum == 0) {
					param = null;
				}

				param = new string[paramNum];
				offset = 0;
				for (i = 0; i < paramNum; i++) {
					// Parameter pointers are read one after another at IntPtr.Size steps. On a
					// 64-bit process the third pointer is at offset 2 × 8 = 16.
					pTmp = Marshal.ReadIntPtr(pParam, offset);
					param[i] = GetUtf8String(pTmp);

					offset += IntPtr.Size;
				}
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pName);
				Interop.WeltanoPKICryptoFreeMemory(pValue);
				// Cleanup walks the pointer array again to free each parameter string and then
				// frees the array itself. A zero array pointer skips this step.
				if (pParam != IntPtr.Zero) {
					offset = 0;
					for (i = 0; i < paramNum; i++) {
						pTmp = Marshal.ReadIntPtr(pParam, offset);
						Interop.WeltanoPKICryptoFreeMemory(pTmp);

						offset += IntPtr.Size;
					}

					Interop.WeltanoPKICryptoFreeMemory(pParam);
				}
			}
		}

		/// <summary>
		/// A failed lookup returns IntPtr.Zero instead of throwing, so callers must check the
		/// result.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgSignedDataGetEncCert(IntPtr hSignedData, int index)
		{
			int ret;
			IntPtr hCert;
			ret = Interop.WeltanoPKIMsgSignedDataGetEncCert(hSignedData, index, out hCert);
			if (ret != 1) {
				return IntPtr.Zero;
			}

			return hCert;
		}

		/// <summary>
		/// At least one of the two lists must be given. Depending on which are non-null, one of
		/// three native entry points is called, and the missing list is sent as zero pointers with
		/// a count of 0.
		/// </summary>
		internal static int WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(IntPtr hSignedData,
			int index, byte[][] crls, byte[][] ocsps)
		{
			int[] cLengths, oLengths;

			// 为 C 申请的内存，用于在结束前释放 ，存放 CRL、OCSP 值的头指针
			IntPtr[] cPtrs = null, oPtrs = null;
			int cNum = 0, oNum = 0;
			int i, j;

			try {
				if (crls == null && ocsps == null) {
					// If both lists are null the method throws code -1. cNum and oNum are still 0,
					// so the finally block frees nothing.
					throw new PkiException(-1, "no crl or ocsp");
				}

				// 转换到 C 数据结构
				if (ocsps == null)	// 仅 添加CRL，OCSP传null
				{
					// 数据
					cLengths = ToLengthArray(crls);
					// cNum is set only after ToIntPtrArray returns. If the conversion throws, that
					// helper has already freed its own buffers, and the finally block does not try
					// to free them a second time.
					cPtrs = ToIntPtrArray(crls);
					cNum = crls.Length;

					return
						Interop.WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchivalOnlyCRL(hSignedData, index,
							cPtrs, cLengths, cNum, IntPtr.Zero, IntPtr.Zero, 0);
				}
				else if (crls == null)	// 仅 添加 OCSP，CRL传null
				{
					oLengths = ToLengthArray(ocsps);
					oPtrs = ToIntPtrArray(ocsps);
					oNum = ocsps.Length;

					return
						Interop.WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchivalOnlyOCSP(hSignedData, index,
							IntPtr.Zero, IntPtr.Zero, 0, oPtrs, oLengths, oNum);
				}
				else                    // CRL OCSP 都添加
				{
					cLengths = ToLengthArray(crls);
					cPtrs = ToIntPtrArray(crls);
					cNum = crls.Length;

					oLengths = ToLengthArray(ocsps);
					oPtrs = ToIntPtrArray(ocsps);
					oNum = ocsps.Length;

					return
						Interop.WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(hSignedData, index,
							cPtrs, cLengths, cNum, oPtrs, oLengths, oNum);
				}
			}
			finally {
				// 释放
				for (i = 0; i < cNum; i++) {
					// Every CRL and OCSP buffer that was copied into native memory is released,
					// whatever the native call returned.
					Interop.WeltanoPKICryptoFreeMemory(cPtrs[i]);
				}

				for (j = 0; j < oNum; j++) {
					Interop.WeltanoPKICryptoFreeMemory(oPtrs[j]);
				}
			}
		}

		/// <summary>
		/// Copies each byte array into its own native buffer. Either all buffers exist when it
		/// returns, or none do, because an allocation failure frees the earlier ones before
		/// throwing. The caller must free every returned pointer.
		/// </summary>
		internal static IntPtr[] ToIntPtrArray(byte[][] data)
		{
			int num = data.Length;
			IntPtr[] ptrArray = new IntPtr[num];

			for (int i = 0; i < num; i++) {
				ptrArray[i] = Interop.WeltanoPKICryptoAllocMemory(data[i].Length);
				if (ptrArray[i] == IntPtr.Zero) {
					// 之前有申请的则释放
					int j;
					for (j = 0; j < i; j++) {
						Interop.WeltanoPKICryptoFreeMemory(ptrArray[j]);
					}

					throw new PkiException(0,
						"WeltanoPKICryptoAllocMemory Fail");
				}

				Marshal.Copy(data[i], 0, ptrArray[i], data[i].Length);
			}

			return ptrArray;
		}

		/// <summary>
		/// Gives the lengths in the same order as ToIntPtrArray, so index i in both arrays refers
		/// to the same item.
		/// </summary>
		internal static int[] ToLengthArray(byte[][] data)
		{
			int num = data.Length;
			int[] lengthArray = new int[num];

			for (int i = 0; i < num; i++) {
				lengthArray[i] = data[i].Length;
			}

			return lengthArray;
		}

		/// <summary>
		/// Runs the native Base64 routine in the direction set by enc, sent as 1 or 0, with flag
		/// passed through unchanged. The output is copied into a managed array and then freed.
		/// </summary>
		internal static byte[] WeltanoPKICryptoBase64(bool enc, int flag, byte[] inData,
			int offset, int Length)
		{
			int ret;
			IntPtr pOutData;
			int outLen;

			if (offset == 0) {
				ret = Interop.WeltanoPKICryptoBase64(enc ? 1 : 0, flag, inData, Length,
					out pOutData, out outLen);
			}
			else {
				byte[] buf = new byte[Length];
				Array.Copy(inData, offset, buf, 0, Length);

				ret = Interop.WeltanoPKICryptoBase64(enc ? 1 : 0, flag, buf, Length,
					out pOutData, out outLen);
			}

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKICryptoBase64 fail");
			}

			try {
				return GetByteArray(pOutData, outLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pOutData);
			}
		}

		/// <summary>
		/// Maps the native match result onto a bool. 0 means no match and 1 means a match. -1 gives
		/// true only when allowWildcard is set. Any other value is an error and throws.
		/// </summary>
		internal static bool WeltanoPKICertMatchHost(IntPtr cert, bool allowWildcard, string host)
		{
			int ret;
			byte[] bHost = Utf8Encode(host);

			ret = Interop.WeltanoPKICertMatchHost(cert, bHost);
			if (ret == 0) {
				return false;
			}

			//证书扩展域匹配成功  
			if (ret == 1) {
				return true;
			}

			if (ret == -1)	// 证书CN中带*
			{
				if (allowWildcard) {
					return true;
				}
				else {
					return false;
				}
			}

			throw new PkiException(ret, "WeltanoPKICertMatchHost fail");
		}

		internal static RevokedInfoSource[] WeltanoPKICertVerifyGetRevokeInfoSource(IntPtr hCertVerify, int index)
		{
			IntPtr pSource = IntPtr.Zero;
			int num;
			// On success the native side returns an array of num pointers. Each pointer leads to a
			// record made of an int, a data pointer and an int length.
			int ret = Interop.WeltanoPKICertVerifyGetRevokeInfoSource(hCertVerify, index, out pSource, out num);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKICertVerifyGetRevokeInfoSource Fail");
			}

			try {
				// A zero array pointer gives null, not an empty array. The finally block still
				// runs with that pointer and num.
				if (pSource == IntPtr.Zero)	// 支持返回0
				{
					return null;
				}

				int offset = 0;
				RevokedInfoSource[] srcs = new RevokedInfoSource[num];

				offset = 0;
				IntPtr pData;
				IntPtr pArray;
				int dataLen;
				int index2;

				for (index2 = 0; index2 < num; index2++) {
					offset = index2 * Marshal.SizeOf(typeof(IntPtr));
					pArray = Marshal.ReadIntPtr(pSource, offset);
					offset = 0;

					// Fields are read at fixed offsets: the first int at 0, the pointer at 4 and
					// the length at 4 + IntPtr.Size. On a 64-bit process that puts the length at
					// 12. The variable ret is reused here to hold the first field.
					ret = Marshal.ReadInt32(pArray, offset);

					offset += 4;
					pData = Marshal.ReadIntPtr(pArray, offset);

					offset += Marshal.SizeOf(typeof(IntPtr));
					dataLen = Marshal.ReadInt32(pArray, offset);

					offset += 4;
					byte[] data = new byte[dataLen];

					Marshal.Copy(pData, data, 0, dataLen);

					srcs[index2] = new RevokedInfoSource(ret, data);
				}

				return srcs;
			}
			finally {
				// The whole native structure is released with the library's own free routine for
				// it, after every record has been copied into managed arrays.
				Interop.WeltanoPKICertVerifyFreeRevokeInfoSource(pSource, num);
			}
		}

		/// <summary>
		/// The password bytes are zeroed right after the native call and before the status check,
		/// so they are cleared on both success and failure.
		/// </summary>
		internal static void WeltanoPKICryptoDeviceFormatDevice(IntPtr hDevice,
			string soPwd, int soPwdRetryNumber, string userPwd, int userPwdRetryNumber)
		{
			int ret;
			byte[] bSoPwd = Utf8Encode(soPwd);
			byte[] bUserPwd = Utf8Encode(userPwd);

			ret = Interop.WeltanoPKICryptoDeviceFormatDevice(hDevice, bSoPwd, soPwdRetryNumber,
				bUserPwd, userPwdRetryNumber);

			Array.Clear(bSoPwd, 0, bSoPwd.Length);
			Array.Clear(bUserPwd, 0, bUserPwd.Length);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKICryptoDeviceFormatDevice Fail");
			}
		}

		/// <summary>
		/// Same clearing of the password bytes as in formatting. The device name bytes are left as
		/// they are. On success the new device handle goes to the caller.
		/// </summary>
		internal static IntPtr WeltanoPKICryptoDeviceNewDevice(IntPtr hDevice, int flag,
			string subDeviceName, string soPwd, int soPwdRetryNumber,
			string userPwd, int userPwdRetryNumber)
		{
			int ret;
			IntPtr pDev;
			byte[] bSoPwd = Utf8Encode(soPwd);
			byte[] bUserPwd = Utf8Encode(userPwd);
			byte[] bName = Utf8Encode(subDeviceName);

			ret =
				Interop.WeltanoPKICryptoDeviceNewDevice(hDevice, flag, bName, bSoPwd, soPwdRetryNumber,
					bUserPwd, userPwdRetryNumber, out pDev);

			Array.Clear(bSoPwd, 0, bSoPwd.Length);
			Array.Clear(bUserPwd, 0, bUserPwd.Length);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKICryptoDeviceNewDevice Fail");
			}

			return pDev;
		}

		internal static void WeltanoPKIMsgEnvelopedDataSetStringAttribute(IntPtr hEnvelopedData,
			int atrrId, string value)
		{
			int ret;
			byte[] valueBytes = Utf8Encode(value);

			ret = Interop.WeltanoPKIMsgEnvelopedDataSetStringAttribute(hEnvelopedData, atrrId, valueBytes);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataSetStringAttribute Fail");
			}
		}

		/// <summary>
		/// The whole key array and its length are passed. A null key fails at key.Length.
		/// </summary>
		internal static void WeltanoPKIMsgEnvelopedDataSetKey(IntPtr hEnvelopedData, byte[] key)
		{
			int ret = Interop.WeltanoPKIMsgEnvelopedDataSetKey(hEnvelopedData, key, key.Length);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataSetKey Fail");
			}
		}

		internal static byte[] WeltanoPKIMsgEnvelopedDataGetRecipientInfosEncode(IntPtr hEnvelopedData)
		{
			IntPtr pData;
			int dataLen;
			int ret = Interop.WeltanoPKIMsgEnvelopedDataGetRecipientInfosEncode(hEnvelopedData,
				out pData, out dataLen);
			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgEnvelopedDataGetRecipientInfosEncode fail");
			}

			try {
				return GetByteArray(pData, dataLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pData);
			}
		}

		/// <summary>
		/// Builds the parameter structure for the native KDF call. When shared info is given it is
		/// copied into native memory, and the structure owns that memory until after the call.
		/// </summary>
		internal static byte[] WeltanoPKINistKDF(int hashAlgo, byte[] sharedInfo,
			byte[] data, int offset, int length, int keyLen)
		{
			ECCKDFParam param = new ECCKDFParam();
			param.hashalgo = hashAlgo;

			if (sharedInfo == null) {
				param.sharedinfo = IntPtr.Zero;
				param.sharedinfolen = 0;
			}
			else {
				param.sharedinfo = Interop.WeltanoPKICryptoAllocMemory(sharedInfo.Length);
				if (param.sharedinfo == IntPtr.Zero) {
					throw new PkiException(0, "WeltanoPKICryptoAllocMemory fail");
				}

				Marshal.Copy(sharedInfo, 0, param.sharedinfo, sharedInfo.Length);
				param.sharedinfolen = sharedInfo.Length;
			}

			// If the output buffer cannot be allocated, the shared-info buffer is freed first so
			// nothing is left allocated.
			IntPtr pKey = Interop.WeltanoPKICryptoAllocMemory(keyLen);
			if (pKey == IntPtr.Zero) {
				if (param.sharedinfo != IntPtr.Zero) {
					Interop.WeltanoPKICryptoFreeMemory(param.sharedinfo);
				}

				throw new PkiException(0,
					"WeltanoPKICryptoAllocMemory fail");
			}

			int ret;
			if (offset == 0) {
				ret = Interop.WeltanoPKIKDF(6, ref param,
					data, length, keyLen, pKey);
			}
			else {
				byte[] buf = new byte[length];
				Array.Copy(data, offset, buf, 0, length);

				ret = Interop.WeltanoPKIKDF(6, ref param,
					buf, length, keyLen, pKey);
			}

			// Shared info is freed whether or not the derivation succeeded. The output buffer is
			// freed on failure before the throw, and after copying on success.
			if (param.sharedinfo != IntPtr.Zero) {
				Interop.WeltanoPKICryptoFreeMemory(param.sharedinfo);
			}

			if (ret != 1) {
				Interop.WeltanoPKICryptoFreeMemory(pKey);

				throw new PkiException(ret, "WeltanoPKIKDF fail");
			}

			try {
				return GetByteArray(pKey, keyLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pKey);
			}
		}

		/// <summary>
		/// Verifies by using an existing signed-data handle. It returns the to-be-signed bytes and
		/// reports detached from the native flag, where any nonzero value means detached.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeVerifyBySignedDataHandle(IntPtr hMime,
			IntPtr hSignedData, out bool detached)
		{
			int ret, isDetached, tbsLength;
			IntPtr pTbsBuf;

			ret =
				Interop.WeltanoPKIMsgMimeVerifyBySignedDataHandle(hMime, hSignedData, out isDetached,
					out pTbsBuf, out tbsLength);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeVerifyBySignedDataHandle fail");
			}

			if (isDetached != 0) {
				detached = true;
			}
			else {
				detached = false;
			}

			try {
				return GetByteArray(pTbsBuf, tbsLength);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pTbsBuf);
			}
		}

		/// <summary>
		/// Decrypts by using an existing enveloped-data handle, and the plaintext is copied out of
		/// native memory and then freed.
		/// </summary>
		internal static byte[] WeltanoPKIMsgMimeDecryptByEnvelopedDataHandle(IntPtr hMime,
			IntPtr hEnvelopedData)
		{
			IntPtr pBuf;
			int bufLen;

			int ret =
				Interop.WeltanoPKIMsgMimeDecryptByEnvelopedDataHandle(hMime, hEnvelopedData,
					out pBuf, out bufLen);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeDecryptByEnvelopedDataHandle fail");
			}

			try {
				return GetByteArray(pBuf, bufLen);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pBuf);
			}
		}

		/// <summary>
		/// Sends the header as UTF-8 and gets back a native string. That string is converted and
		/// then freed.
		/// </summary>
		internal static string WeltanoPKIMsgMimeTrimHeaderComment(string header)
		{
			int ret;
			byte[] bHeader = Utf8Encode(header);
			IntPtr pContent;

			ret = Interop.WeltanoPKIMsgMimeTrimHeaderComment(bHeader, out pContent);

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgMimeTrimHeaderComment Fail");
			}

			try {
				return GetUtf8String(pContent);
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pContent);
			}
		}

		/// <summary>
		/// Copies a byte range into a new native buffer that the caller must free. An allocation
		/// failure throws with code -3, where the other allocation checks in this class use 0.
		/// </summary>
		private static IntPtr GetMemoryPtr(byte[] data, int offset, int length)
		{
			IntPtr ptr = Interop.WeltanoPKICryptoAllocMemory(length);

			if (ptr == IntPtr.Zero) {
				throw new PkiException(-3,
					"WeltanoPKICryptoAllocMemory Fail");
			}

			Marshal.Copy(data, offset, ptr, length);

			return ptr;
		}

		/// <summary>
		/// contentType and charset may be null and are then sent as null arrays. fileName is always
		/// encoded.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgNewAttachMimeByContent(bool isBinary, string contentType,
			string charset, string fileName, byte[] content, int offset, int length)
		{
			byte[] bContentType = null;
			byte[] bCharset = null;
			byte[] bFileName = null;

			if (contentType != null) {
				bContentType = Utf8Encode(contentType);
			}

			if (charset != null) {
				bCharset = Utf8Encode(charset);
			}

			bFileName = Utf8Encode(fileName);

			// The content is staged in native memory for the constructor call and is freed in the
			// finally block whether or not a handle came back. A zero handle throws with the code
			// from Util.GetLastError.
			IntPtr pContent = GetMemoryPtr(content, offset, length);

			try {
				IntPtr hMime = Interop.WeltanoPKIMsgNewAttachMime(isBinary ? 1 : 0, bContentType, bCharset,
					bFileName, pContent, length);

				if (hMime == IntPtr.Zero) {
					throw new PkiException(Util.GetLastError(),
						"WeltanoPKIMsgNewAttachMime Fail");
				}

				return hMime;
			}
			finally {
				Interop.WeltanoPKICryptoFreeMemory(pContent);
			}
		}

		/// <summary>
		/// Creates the attachment entity with no content, sending a zero pointer and length 0.
		/// </summary>
		internal static IntPtr WeltanoPKIMsgNewAttachMime(bool isBinary, string contentType,
			string charset, string fileName)
		{
			byte[] bContentType = null;
			byte[] bCharset = null;
			byte[] bFileName = null;

			if (contentType != null) {
				bContentType = Utf8Encode(contentType);
			}

			if (charset != null) {
				bCharset = Utf8Encode(charset);
			}

			bFileName = Utf8Encode(fileName);

			IntPtr hMime = Interop.WeltanoPKIMsgNewAttachMime(isBinary ? 1 : 0, bContentType, bCharset,
				bFileName, IntPtr.Zero, 0);

			if (hMime == IntPtr.Zero) {
				throw new PkiException(Util.GetLastError(), "WeltanoPKIMsgNewAttachMime Fail");
			}

			return hMime;
		}

		internal static void WeltanoPKIMsgSignedDataAddOCSP(IntPtr hSignedData, int flag, Certificate ocspCert,
			byte[] ocspResp, int offset, int length)
		{
			int ret;
			IntPtr pOcspCert;

			// A null certificate is sent as a zero handle. Otherwise the wrapper's Handle is
			// passed.
			if (ocspCert == null) {
				pOcspCert = IntPtr.Zero;
			}
			else {
				pOcspCert = ocspCert.Handle;
			}

			if (offset == 0) {
				ret = Interop.WeltanoPKIMsgSignedDataAddOCSP(hSignedData, flag, pOcspCert, ocspResp, length);
			}
			else {
				byte[] buf = new byte[length];
				Array.Copy(ocspResp, offset, buf, 0, length);

				ret = Interop.WeltanoPKIMsgSignedDataAddOCSP(hSignedData, flag, pOcspCert, buf, length);
			}

			if (ret != 1) {
				throw new PkiException(ret, "WeltanoPKIMsgSignedDataAddOCSP fail");
			}
		}

	}
}
