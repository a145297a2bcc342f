/*
 * Declares the managed entry points into the native WeltanoPKI library: two stdcall callback
 * delegate types and a long list of extern functions, grouped into crypto, certificate, message,
 * configuration, application, SM9 and miscellaneous regions. Every import names the same library
 * and the StdCall convention and sets no EntryPoint, so each C# method name must equal an exported
 * symbol, and same-named overloads bind to one export and differ only in how arguments are
 * marshaled. Handles travel as IntPtr, and native output usually comes back as an out IntPtr with
 * an out length. No import here frees anything on the caller's behalf.
 */
using System;
using System.Runtime.InteropServices;

namespace Weltano.Pki
{
    partial class Interop
    {
        #region bas类型定义

        /// <summary>
        /// Stdcall on the delegate makes the function pointer the marshaler produces match the
        /// imports' convention. Any instance handed to native code must stay referenced from
        /// managed code for as long as native code may invoke it; otherwise the garbage collector
        /// can reclaim it and leave native code holding a dangling callback. The device comes in as
        /// a raw IntPtr and isPullOut as a 32-bit int, not a bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void WeltanoMonitorDeviceCallback(IntPtr context, int isPullOut, IntPtr hDevice);

        /// <summary>
        /// The same lifetime rule applies here: keep the delegate instance rooted while it is
        /// registered. The serial number arrives as a bare IntPtr with no length, so a handler has
        /// to read it with a Marshal method inside the callback. Nothing in this signature says how
        /// long the pointed-to bytes stay valid after the handler returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void WeltanoDevicePullOutCallback(IntPtr context, int isPullOut, int type, IntPtr sn);

        #endregion

        #region Crypto

        /// <summary>
        /// Returns a block of the requested byte count as a raw IntPtr. The runtime neither tracks
        /// nor frees it, and the int parameter caps a single request at int.MaxValue bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoAllocMemory(int length);

        /// <summary>
        /// One-shot Base64 call. inData is pinned only while the call runs, and length alone tells
        /// the native side how many bytes to read. The marshaler never compares length with
        /// inData.Length, so length must not exceed it. The result is copied out with
        /// Marshal.Copy(outData, buffer, 0, outLen).
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoBase64(int arg0, int flag, byte[] inData, int length, out IntPtr outData, out int outLen);

        /// <summary>
        /// Takes the handle and no input bytes, so every chunk must already have gone through the
        /// Update import on the same hBase64 before this call. The trailing output comes back as a
        /// pointer and a length like the other outputs.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoBase64Final(IntPtr hBase64, out IntPtr outData, out int outLength);

        /// <summary>
        /// Streaming step on hBase64. Each call yields its own pointer and length pair, and callers
        /// concatenate these in call order and then append the Final pair. For example, feeding 100
        /// and then 50 bytes gives two update outputs followed by one final output.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoBase64Update(IntPtr hBase64, byte[] inData, int length, out IntPtr outData, out int outLength);

        /// <summary>
        /// oldPwd and newPwd are passed without lengths, so the native side cannot learn their size
        /// from this call; the bytes must carry their own end marker or fixed size. retrynum is
        /// passed as a pointer to the caller's variable and read back after the call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoChangePwd(IntPtr hDevice, int type, byte[] oldPwd, byte[] newPwd, out int retrynum);

        /// <summary>
        /// In this overload the output position is an IntPtr, so a caller can pass IntPtr.Zero
        /// there, with a 32-bit arg4 and a 64-bit outLen written back. It binds to the same export
        /// as the overload below, because the method name is the entry point.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoCipher(IntPtr hCipher, byte[] inData, int len, IntPtr arg3, int arg4, out long outLen);

        /// <summary>
        /// Caller-allocated form of the same export: outData must point to native memory of at
        /// least outLen bytes, and outLen is a 64-bit long here. outLen5 is a separate 64-bit value
        /// written back through the caller's variable. If a byte[] is used as the buffer, it has to
        /// be pinned, for example with a fixed statement or GCHandle, for the call's duration.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoCipher(IntPtr hCipher, byte[] inData, int len, IntPtr outData, long outLen, out long outLen5);

        /// <summary>
        /// Only the cipher handle goes in. Input must therefore have been supplied through the
        /// Update import first, and the last block arrives through blob and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoCipherFinal(IntPtr hCipher, out IntPtr blob, out int length);

        /// <summary>
        /// inData is pinned just for this call, so native code may not keep its address afterwards.
        /// Callers append each blob/length result in order, then the Final result, to get the full
        /// output.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoCipherUpdate(IntPtr hCipher, byte[] inData, int len, out IntPtr blob, out int length);

        /// <summary>
        /// Both password arrays travel without lengths, each followed by its own int retry count.
        /// Passing null for an array sends a null pointer, which the marshaler permits for byte[].
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoDeviceFormatDevice(IntPtr hDevice, byte[] soPwd, int soPwdRetryNumber, byte[] userPwd, int userPwdRetryNumber);

        /// <summary>
        /// Takes the same password and retry arguments as FormatDevice, plus a flag and a name
        /// array. It returns a second device handle through dev, which the caller tracks separately
        /// from hDevice.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoDeviceNewDevice(IntPtr hDevice, int flag, byte[] name, byte[] soPwd, int soPwdRetryNumber, byte[] userPwd, int userPwdRetryNumber, out IntPtr dev);

        /// <summary>
        /// Takes three handles plus type and algo and returns the encoded result as a pointer and
        /// length. IntPtr handles are opaque to the marshaler, so the native objects behind them
        /// must stay alive throughout the call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoEncodeEncryptKeyPair(IntPtr hDevice, int type, int algo, IntPtr hPubKey, IntPtr hKeyPair, out IntPtr value, out int length);

        /// <summary>
        /// The key pair behind hKeypair comes back as a byte blob; copy retPtrLen bytes out of
        /// retPtr. Once the bytes are in a managed array, the garbage collector may move that array
        /// and leave copies behind, and it never zeroes them.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoExportKeypair(IntPtr hKeypair, out IntPtr retPtr, out int retPtrLen);

        /// <summary>
        /// Returns the public key's encoding as a pointer and length. Marshal.Copy turns the pair
        /// into the byte[] plus length form that the import calls in this region take.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoExportPublicKey(IntPtr hPublicKey, out IntPtr blob, out int length);

        /// <summary>
        /// sn carries no length. The device handle is delivered only through the out parameter, and
        /// the int result is a separate value.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoFindDevice(int type, byte[] sn, int flag, out IntPtr hDevice);

        /// <summary>
        /// The key-pair handle is written to hKeyPair only on the out side. label again has no
        /// length argument.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoFindKeypair(IntPtr hDevice, int type, byte[] label, out IntPtr hKeyPair);

        /// <summary>
        /// Folds the device lookup (type, serial, flag) and the key-pair lookup (type, label) into
        /// one call, with pwd as a managed array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoFindKeypairEx(int deviceType, byte[] serial, int flag, byte[] pwd, int keypairType, byte[] label, out IntPtr hkeyPair);

        /// <summary>
        /// Same export as the overload above, with an IntPtr instead of pwd. This lets callers pass
        /// IntPtr.Zero or a pointer to unmanaged bytes without building a managed array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoFindKeypairEx(int deviceType, byte[] serial, int flag, IntPtr arg3, int keypairType, byte[] label, out IntPtr hkeyPair);

        /// <summary>
        /// Returns nothing, so the call cannot report an outcome.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKICryptoFreeDevice(IntPtr hDevice);

        /// <summary>
        /// Takes any raw IntPtr and returns nothing. The out IntPtr results throughout this class
        /// carry no ownership information, so each caller decides what it releases and makes sure
        /// it does so once.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKICryptoFreeMemory(IntPtr data);

        /// <summary>
        /// The key is written into caller-supplied memory rather than returned. key must point to
        /// at least keyLen bytes; for keyLen 16, allocate 16 bytes with Marshal.AllocHGlobal and
        /// copy them into a byte[16] afterwards.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGenerateKey(IntPtr hDevice, int algo, int keyLen, IntPtr key);

        /// <summary>
        /// The first of four overloads of one export. Here the third argument is a GenDHParam
        /// passed by address, so its field layout must match what the export reads, and the export
        /// can write back into it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGenerateKeypair(IntPtr hDevice, int algo, int keyBits, ref GenDHParam genParam, int type, byte[] unicodeLabel, out IntPtr keypair);

        /// <summary>
        /// The IntPtr overload of the same export. It exists because a ref parameter cannot be null
        /// in C#, and this form can send IntPtr.Zero for the parameter block.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGenerateKeypair(IntPtr hDevice, int algo, int keyBits, IntPtr arg3, int type, byte[] label, out IntPtr hKeyPair);

        /// <summary>
        /// RSA variant: the parameter block is a GenRSAParam passed by reference, while the other
        /// arguments keep their positions and widths.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGenerateKeypair(IntPtr hDevice, int arg1, int keyBits, ref GenRSAParam param, int type, byte[] label, out IntPtr hKeyPair);

        /// <summary>
        /// ECC variant of the same entry point. Picking an overload picks only the struct type
        /// marshaled in the fourth slot.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGenerateKeypair(IntPtr hDevice, int arg1, int keybits, ref GenECCParam param, int type, byte[] label, out IntPtr hKeyPair);

        /// <summary>
        /// Random bytes are written to data, which must point to at least length bytes of native
        /// memory. For 32 bytes, allocate 32 and then Marshal.Copy them into a byte[32].
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGenerateRandom(IntPtr hDevice, int length, IntPtr data);

        /// <summary>
        /// typesIntPtr is a raw pointer, so the caller lays out the type list itself, for example
        /// in AllocHGlobal memory or a pinned array, and keeps it valid for the call. The result
        /// comes back as the IntPtr return value, not through an out parameter.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetAllDevicesEx(IntPtr typesIntPtr, int length, int flag);

        /// <summary>
        /// The GetCipher group takes no device handle, unlike the NewCipher group further down. key
        /// goes with keyLen, while iv has no length, so the iv array must be at least as long as
        /// the native side reads for the chosen algo.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherBC(int arg0, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// Same argument shape as the BC form and a distinct export. The cipher handle is the
        /// IntPtr return.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherCBC(int arg0, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// CCM settings go in a struct passed by address. Because a ref argument cannot be null,
        /// every call must supply a filled CcmParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherCCM(int arg0, int algo, byte[] key, int keyLen, ref CcmParam param);

        /// <summary>
        /// CFB settings are passed by reference to the struct rather than as a raw iv array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherCFB(int arg0, int algo, byte[] key, int keyLen, ref CfbParam param);

        /// <summary>
        /// CTR settings go in a CtrParam passed by address. The same struct type is also taken by
        /// the IsSupportedCtr, NewCipherCTR and CTR import calls.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherCTR(int arg0, int algo, byte[] key, int keyLen, ref CtrParam param);

        /// <summary>
        /// FF1 parameters are passed by reference. The key array is pinned only for the call, so
        /// the export cannot retain its address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherFF1(int arg0, int algo, byte[] key, int keyLen, ref FF1Param param);

        /// <summary>
        /// FF3 parameters are passed by reference in the same position the other mode structs use.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherFF3(int arg0, int algo, byte[] key, int keyLen, ref FF3Param param);

        /// <summary>
        /// GCM parameters are passed by reference. Any field the export writes back is visible in
        /// the caller's struct afterwards.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherGCM(int arg0, int algo, byte[] key, int keyLen, ref GcmParam param);

        /// <summary>
        /// Generic form whose last argument is a raw IntPtr; IntPtr.Zero is a legal value for it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherHandle(int arg0, int algo, byte[] key, int keyLen, IntPtr arg4);

        /// <summary>
        /// OFB takes a bare iv array like CBC and BC.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherOFB(int arg0, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// Separate export from the plain OFB one, with an identical managed signature.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherOFBNLF(int arg0, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// ZUC settings are passed by reference to a ZUCParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetCipherZUC(int arg0, int algo, byte[] key, int keyLen, ref ZUCParam param);

        /// <summary>
        /// Writes a length for dataId into len. Callers use it to size the byte[] they pass to
        /// ReadData or ReadDataEx for the same id.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetDataLength(IntPtr hDevice, int dataId, out int len);

        /// <summary>
        /// Returns a pointer directly and takes no length, so the text behind it has to be read
        /// with a Marshal PtrToString method.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetInitString(int type);

        /// <summary>
        /// The bit count is the int return value itself, with no out parameter.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetKeypairBits(IntPtr hKeypair);

        /// <summary>
        /// label comes back as a pointer with no length, so the text must be read up to its
        /// terminator.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetKeypairLabel(IntPtr hKeyPair, out IntPtr label);

        /// <summary>
        /// Device label read in the same pointer-only way as the key-pair label.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetLabel(IntPtr hDevice, out IntPtr label);

        /// <summary>
        /// RC2 in CBC mode takes its settings from an RC2CbcParam passed by address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetRc2Cbc(int arg0, int algo, byte[] key, int keyLen, ref RC2CbcParam p);

        /// <summary>
        /// RC2 in ECB mode passes a single int by reference, its address, so the export can read it
        /// and write it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoGetRc2Ecb(int arg0, int algo, byte[] key, int keyLen, ref int i);

        /// <summary>
        /// The serial number comes back as a pointer with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetSerialNumber(IntPtr hDevice, out IntPtr sn);

        /// <summary>
        /// Returns the SubjectPublicKeyInfo encoding as a pointer and length. The import below
        /// accepts that form back as byte[] plus length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetSubjectPublicKeyInfoEncode(IntPtr hPublicKey, out IntPtr blob, out int length);

        /// <summary>
        /// Takes no inputs. It writes a pointer to outCerts and a count to outCertsCount, and this
        /// signature does not state the width of each entry.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoGetTSACerts(out IntPtr outCerts, out int outCertsCount);

        /// <summary>
        /// Final step for a hash handle, returning the digest bytes as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoHashFinal(IntPtr hHash, out IntPtr blob, out int length);

        /// <summary>
        /// The ImportKeyAndNewCipher family shares one prefix: key-pair handle, pubkeyencalgo,
        /// IntPtr arg2, the wrapped key with an explicit length, arg5, then algo. The new cipher
        /// handle comes back through the out parameter rather than as the return value.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipher(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, IntPtr arg7, out IntPtr hCipher);

        /// <summary>
        /// Same prefix, with an iv array that has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherBcMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, byte[] iv, out IntPtr handle);

        /// <summary>
        /// CBC form: iv again carries no length, and the resulting handle goes to hCipher.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherCbcMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, byte[] iv, out IntPtr hCipher);

        /// <summary>
        /// CCM settings follow the shared prefix as a struct passed by address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherCcmMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref CcmParam param, out IntPtr hCipher);

        /// <summary>
        /// CFB settings by reference, and the handle is written to handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherCfbMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref CfbParam param, out IntPtr handle);

        /// <summary>
        /// CTR settings by reference. ctrParam can be reused from a NewCipherCTR call because the
        /// type is the same.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherCtrMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref CtrParam ctrParam, out IntPtr hCipher);

        /// <summary>
        /// FF1 settings follow the shared prefix.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherFf1Mode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref FF1Param param, out IntPtr handle);

        /// <summary>
        /// FF3 settings follow the shared prefix.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherFf3Mode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref FF3Param param, out IntPtr handle);

        /// <summary>
        /// GCM settings follow the shared prefix, with the handle written to hCipher.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherGcmMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref GcmParam param, out IntPtr hCipher);

        /// <summary>
        /// OFB takes a bare iv after algo.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherOfbMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, byte[] iv, out IntPtr handle);

        /// <summary>
        /// Separate export with the same shape as the OFB import call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherOfbnlfMode(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, byte[] iv, out IntPtr handle);

        /// <summary>
        /// ZUC settings are passed by reference after algo.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewCipherZUC(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref ZUCParam param, out IntPtr hCipher);

        /// <summary>
        /// RC2-CBC settings are passed by reference after algo.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewRc2Cbc(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref RC2CbcParam param, out IntPtr hCipher);

        /// <summary>
        /// RC2-ECB passes efffBits by reference, one int whose address the export receives.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeyAndNewRc2Ecb(IntPtr hKeypair, int pubkeyencalgo, IntPtr arg2, byte[] enckey, int enckeyLen, int arg5, int algo, ref int efffBits, out IntPtr hCipher);

        /// <summary>
        /// blob and length describe the key pair to load, and label is passed with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportKeypair(IntPtr hDevice, byte[] blob, int length, int type, byte[] label, out IntPtr hKeyPair);

        /// <summary>
        /// Builds a public-key handle from blob and length, returned only through hPublicKey.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportPublicKey(IntPtr hDevice, byte[] blob, int length, out IntPtr hPublicKey);

        /// <summary>
        /// Same shape as ImportPublicKey for the SubjectPublicKeyInfo encoding, such as the bytes
        /// produced by GetSubjectPublicKeyInfoEncode.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoImportPublicKeyFromSubjectPublicKeyInfo(IntPtr hDevice, byte[] blob, int length, out IntPtr hPublicKey);

        /// <summary>
        /// The encrypted key pair goes in as a managed array with its length. Both certificates are
        /// raw IntPtr values, so IntPtr.Zero can be sent for either.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoInstallCertificate(IntPtr hDevice, int type, byte[] encKeyPair, int encKeyPairLen, IntPtr encCert, IntPtr signCert);

        /// <summary>
        /// Same tail as InstallCertificate, but the key-pair slot is an IntPtr arg2 with an int
        /// arg3 beside it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoInstallCertificateOnly(IntPtr hDevice, int arg1, IntPtr arg2, int arg3, IntPtr encCert, IntPtr signCert);

        /// <summary>
        /// The IsSupported family shares device, algo, keyBits and usage. The only difference is
        /// the fifth argument's type; here it is a raw IntPtr that can be IntPtr.Zero.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedAlgorithm(IntPtr hDevice, int algo, int keyBits, int usage, IntPtr arg4);

        /// <summary>
        /// The fifth argument is an iv array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedCbc(IntPtr hDevice, int algo, int keyBits, int usage, byte[] iv);

        /// <summary>
        /// The fifth argument is a CtrParam passed by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedCtr(IntPtr hDevice, int algo, int keyBits, int usage, ref CtrParam param);

        /// <summary>
        /// The fifth argument is a GenECCParam, the same struct the ECC GenerateKeypair overload
        /// takes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedGenECCKeyPair(IntPtr hDevice, int arg1, int keyBits, int arg3, ref GenECCParam param);

        /// <summary>
        /// The fifth argument is a GenRSAParam, matching the RSA GenerateKeypair overload.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedGenRSAKeyPair(IntPtr hDevice, int arg1, int keyBits, int arg3, ref GenRSAParam param);

        /// <summary>
        /// The fifth argument is an ImportKeyParam passed by address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedImportKeyEncrypt(IntPtr hDevice, int algo, int keyBits, int usage, ref ImportKeyParam param);

        /// <summary>
        /// The fifth argument is an RC2CbcParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedRc2Cbc(IntPtr hDevice, int algo, int keyBits, int usage, ref RC2CbcParam param);

        /// <summary>
        /// The fifth argument is one int passed by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedRc2Ecb(IntPtr hDevice, int algo, int keyBits, int usage, ref int effectiveKeyBits);

        /// <summary>
        /// The fifth argument is an OAEPParam, the struct the OAEP encrypt and decrypt overloads
        /// also take.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedRSAOaepEncrypt(IntPtr hDevice, int arg1, int keyBits, int usage, ref OAEPParam oaepParam);

        /// <summary>
        /// The fifth argument is a PSSParam, the struct used by the PSS sign, verify and
        /// signing-request overloads.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedRSAPssSign(IntPtr hDevice, int arg1, int keyBits, int usage, ref PSSParam pssParam);

        /// <summary>
        /// hashAlgo is passed by reference, so the export receives an address rather than a copy of
        /// the value.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedSm2Encrypt(IntPtr hDevice, int algo, int keyBits, int usage, ref int hashAlgo);

        /// <summary>
        /// The fifth argument is an SM2KeyagreementParam, the struct the first KeyAgreement
        /// overload also takes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoIsSupportedSM2KeyAgreement(IntPtr hDevice, int arg1, int arg2, int arg3, ref SM2KeyagreementParam param);

        /// <summary>
        /// Four handles go in, along with a parameter struct by reference. The agreed key is
        /// written to keyData, which must point to at least keylen bytes of native memory.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoKeyAgreement(IntPtr hKeypair, IntPtr hRespPublicKey, IntPtr hTempKeypair, IntPtr hTempRespPublicKey, int arg4, ref SM2KeyagreementParam param, int keylen, IntPtr keyData);

        /// <summary>
        /// Same export with IntPtr arg5 in place of the struct, so IntPtr.Zero can be passed there.
        /// result must point to reslen bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoKeyAgreement(IntPtr hKeypair, IntPtr hRespPublicKey, IntPtr hTempKeypair, IntPtr arg3, int algo, IntPtr arg5, int reslen, IntPtr result);

        /// <summary>
        /// Final step for a MAC handle, returning bytes as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoMacFinal(IntPtr hMac, out IntPtr blob, out int length);

        /// <summary>
        /// The NewCipher group mirrors GetCipher but adds a leading device handle. The cipher
        /// handle is the IntPtr return.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipher(IntPtr device, int arg1, int algo, byte[] key, int keyLen, IntPtr arg5);

        /// <summary>
        /// BC form with a device handle and an iv array that has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherBC(IntPtr device, int arg1, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// CBC form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherCBC(IntPtr device, int arg1, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// CCM form with a device handle, taking the same CcmParam as GetCipherCCM.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherCCM(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref CcmParam param);

        /// <summary>
        /// CFB form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherCFB(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref CfbParam param);

        /// <summary>
        /// CTR form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherCTR(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref CtrParam param);

        /// <summary>
        /// FF1 form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherFF1(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref FF1Param param);

        /// <summary>
        /// FF3 form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherFF3(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref FF3Param param);

        /// <summary>
        /// GCM form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherGCM(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref GcmParam param);

        /// <summary>
        /// OFB form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherOFB(IntPtr device, int arg1, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// OFBNLF form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherOFBNLF(IntPtr device, int arg1, int algo, byte[] key, int keyLen, byte[] iv);

        /// <summary>
        /// ZUC form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewCipherZUC(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref ZUCParam param);

        /// <summary>
        /// RC2-CBC form with a device handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewRc2Cbc(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref RC2CbcParam p);

        /// <summary>
        /// RC2-ECB form with a device handle and one int by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewRc2Ecb(IntPtr device, int arg1, int algo, byte[] key, int keyLen, ref int i);

        /// <summary>
        /// Returns a sign handle directly. This overload sends a PSSParam by address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewSign(IntPtr hKeypair, int algo, ref PSSParam param);

        /// <summary>
        /// Same export; the parameter block is an SM2SignParam instead.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewSign(IntPtr hKeypair, int algo, ref SM2SignParam param);

        /// <summary>
        /// Verify counterpart taking a public-key handle rather than a key pair, with a PSSParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewVerify(IntPtr hPublicKey, int algo, ref PSSParam param);

        /// <summary>
        /// Verify counterpart with an SM2SignParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICryptoNewVerify(IntPtr hPublicKey, int algo, ref SM2SignParam param);

        /// <summary>
        /// Three overloads of one export differ only in the third argument. This one sends a raw
        /// IntPtr, so IntPtr.Zero is possible, and the plaintext comes back as clear and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoPrivateKeyDecrypt(IntPtr hKeypair, int algo, IntPtr arg2, byte[] cipher, int cipherLength, out IntPtr clear, out int length);

        /// <summary>
        /// hashAlgo is sent by reference, as a single int's address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoPrivateKeyDecrypt(IntPtr hKeypair, int encalgo, ref int hashAlgo, byte[] cipher, int cipherLength, out IntPtr clear, out int length);

        /// <summary>
        /// Sends an OAEPParam by reference, the same type accepted by the OAEP IsSupported check.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoPrivateKeyDecrypt(IntPtr hKeypair, int encalgo, ref OAEPParam param, byte[] cipher, int cipherLength, out IntPtr clear, out int length);

        /// <summary>
        /// Encrypt mirror of the decrypt overloads, starting with the raw IntPtr form.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoPublicKeyEncrypt(IntPtr hPublicKey, int algo, IntPtr arg2, byte[] clear, int clearLength, out IntPtr cipher, out int length);

        /// <summary>
        /// Encrypt mirror with hashAlgo by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoPublicKeyEncrypt(IntPtr hPublicKey, int encalgo, ref int hashAlgo, byte[] clear, int clearLength, out IntPtr cipher, out int length);

        /// <summary>
        /// Encrypt mirror with OAEPParam by reference. The ciphertext comes back as cipher and
        /// length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoPublicKeyEncrypt(IntPtr hPublicKey, int encalgo, ref OAEPParam param, byte[] clear, int clearLength, out IntPtr cipher, out int length);

        /// <summary>
        /// data is a byte[], so the array is pinned and whatever the export writes lands directly
        /// in it. length must not exceed data.Length, and len reports a separate count afterwards.
        /// A typical sequence is GetDataLength, then new byte[len], then this call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoReadData(IntPtr hDevice, int dataId, byte[] data, int length, out int len);

        /// <summary>
        /// Same as ReadData with a dataOffset, which allows a large item to be read in slices. For
        /// example, offsets 0 and 512 with length 512 read two consecutive slices into separate
        /// arrays.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoReadDataEx(IntPtr hDevice, int dataId, int dataOffset, byte[] data, int length, out int len);

        /// <summary>
        /// The IntPtr overload, which can send IntPtr.Zero in place of msg.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoReVerifyUserPwd(IntPtr hCert, IntPtr arg1);

        /// <summary>
        /// Same export with msg as a managed array that has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoReVerifyUserPwd(IntPtr hCert, byte[] msg);

        /// <summary>
        /// initString is passed without a length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoSetInitString(int type, byte[] initString);

        /// <summary>
        /// Binds to its own export, separate from SetInitString, and sends a raw IntPtr in the
        /// string's place.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoSetNullInitString(int type, IntPtr arg1);

        /// <summary>
        /// Final step for a sign handle, returning the signature as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoSignFinal(IntPtr hSign, out IntPtr blob, out int length);

        /// <summary>
        /// Signs a precomputed hash passed with its length. arg2 is a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoSignHash(IntPtr hKeypair, int algo, IntPtr arg2, byte[] hash, int hashLen, out IntPtr blob, out int length);

        /// <summary>
        /// Same export with a PSSParam by reference in the third slot.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoSignHash(IntPtr hKeypair, int arg1, ref PSSParam param, byte[] hash, int hashLen, out IntPtr blob, out int length);

        /// <summary>
        /// sopwd and newPwd travel without lengths, and retrynum is read back from the caller's
        /// variable.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoUnlockPwd(IntPtr hDevice, int type, byte[] sopwd, byte[] newPwd, out int retrynum);

        /// <summary>
        /// Verification result only: both the hash and the signature go in with explicit lengths,
        /// and nothing is returned through out parameters.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoVerifyHash(IntPtr hKeypair, int arg1, ref PSSParam param, byte[] hash, int hashLen, byte[] signature, int signatureLen);

        /// <summary>
        /// pwd has no length, and retrynum is written back through the caller's variable.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoVerifyPwd(IntPtr hDevice, int type, byte[] pwd, out int retrynum);

        /// <summary>
        /// Writes length bytes from data under dataId. The array is pinned for the call only.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoWriteData(IntPtr hDevice, int dataId, byte[] data, int length);

        /// <summary>
        /// Offset form of WriteData. Writing 100 bytes at offset 200 covers positions 200 to 299 of
        /// the stored item.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICryptoWriteDataEx(IntPtr hDevice, int dataId, int dataOffset, byte[] data, int length);

        #endregion

        #region Cert

        /// <summary>
        /// checkTimeArr is a managed array with no length. The CRL goes in with its length, and a
        /// status plus a revocation-info pointer come back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertCRLVerifyCert(IntPtr hCert, byte[] crl, int length, byte[] checkTimeArr, out int status, out IntPtr revokeInfo);

        /// <summary>
        /// Same export with IntPtr arg3 in the time slot, so IntPtr.Zero can be passed there.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertCRLVerifyCert(IntPtr hCert, byte[] crl, int length, IntPtr arg3, out int status, out IntPtr revokeInfo);

        /// <summary>
        /// Takes a store handle and returns the encoded bytes as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertExportP7c(IntPtr store, out IntPtr outData, out int outDataLen);

        /// <summary>
        /// The four ExportPFX overloads are the combinations of two choices. Other certificates are
        /// either a raw IntPtr or an IntPtr[] of handles, and the friendly name is either a raw
        /// IntPtr or a byte array. This overload uses raw IntPtr for both.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertExportPFX(IntPtr hCert, byte[] pwdBin, IntPtr arg2, int arg3, IntPtr arg4, out IntPtr p12Sign, out int length);

        /// <summary>
        /// Raw IntPtr for the other certificates and a byte array for the friendly name.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertExportPFX(IntPtr hCert, byte[] pwdBin, IntPtr arg2, int arg3, byte[] friendlyBin, out IntPtr p12Sign, out int length);

        /// <summary>
        /// otherCerts is marshaled as a pinned array of pointers. otherCertsLen must not exceed its
        /// length, since the marshaler passes only the address.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertExportPFX(IntPtr hCert, byte[] pwdBin, IntPtr[] otherCerts, int otherCertsLen, IntPtr arg4, out IntPtr p12Sign, out int length);

        /// <summary>
        /// Both managed forms: the certificate handle array and the friendly-name bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertExportPFX(IntPtr hCert, byte[] pwdBin, IntPtr[] otherCerts, int otherCertsLen, byte[] friendlyBin, out IntPtr p12Sign, out int length);

        /// <summary>
        /// Returns the extension's critical flag as an int along with its bytes as a pointer and
        /// length. oid has no length argument.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertFindExtension(IntPtr hCert, byte[] oid, out int critical, out IntPtr blob, out int length);

        /// <summary>
        /// Returns nothing, so the call gives no indication of how it went.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKICertFreeCert(IntPtr hCert);

        /// <summary>
        /// Takes no inputs and writes one pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetAllowCertType(out IntPtr outCertType);

        /// <summary>
        /// flag selects an encoding variant, and the bytes come back as cert and len.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetCertEncode(IntPtr hCert, int flag, out IntPtr cert, out int len);

        /// <summary>
        /// Both attrId and algo are ints. The hash bytes come back as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetCertHashAttribute(IntPtr hCert, int attrId, int algo, out IntPtr value, out int length);

        /// <summary>
        /// Returns a key-pair handle directly. pwd is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertGetCertKeyPair(IntPtr hCert, int flag, int purpose, byte[] pwd);

        /// <summary>
        /// Separate export from GetCertKeyPair; the password slot becomes a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertGetCertKeyPairWithoutPwd(IntPtr hCert, int flag, int purpose, IntPtr arg3);

        /// <summary>
        /// hStack and count are both written by the callee.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetCertPath(IntPtr hCert, out IntPtr hStack, out int count);

        /// <summary>
        /// attr is a pointer with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetCertStringAttribute(IntPtr hCert, int attrId, out IntPtr attr);

        /// <summary>
        /// Returns a pointer directly and takes no arguments.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertGetEntityUniqueIdConfig();

        /// <summary>
        /// Takes a handle and returns the reason as the int result.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetRevokedCertRevokedReason(IntPtr handle);

        /// <summary>
        /// Returns a pointer for the time rather than a managed value.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertGetRevokedCertRevokedTime(IntPtr hRevokedInfo);

        /// <summary>
        /// No arguments; the result is a pointer to be read with Marshal.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertGetSelectCertConfig();

        /// <summary>
        /// Takes only an attribute id, with no certificate handle, so its answer depends on attrId
        /// alone and can be looked up once per id.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertIsMultiValueStringAttribute(int attrId);

        /// <summary>
        /// Builds a handle from encoded bytes and their length and returns it directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertLoadP7c(byte[] data, int length);

        /// <summary>
        /// Same as LoadP7c plus pwd, which has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertLoadPFX(byte[] data, int length, byte[] pwd);

        /// <summary>
        /// expr is passed without a length, and the outcome is the int result.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertMatch(IntPtr hCert, byte[] expr);

        /// <summary>
        /// host is passed without a length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertMatchHost(IntPtr cert, byte[] host);

        /// <summary>
        /// Returns a certificate handle built from data and len.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertNewCertificate(byte[] data, int len);

        /// <summary>
        /// url is a byte array with no length. hOcspCert is a raw handle, and status and revokeInfo
        /// are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertOCSPVerifyCert(IntPtr hCert, byte[] url, IntPtr hOcspCert, out int status, out IntPtr revokeInfo);

        /// <summary>
        /// Opens by type and label and returns the store handle directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertOpenStore(int type, byte[] label);

        /// <summary>
        /// Both the type and the value are byte arrays, and only the value has a length argument.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqAddAttribute(IntPtr hCertReq, byte[] type, byte[] attrValue, int attrValueLen);

        /// <summary>
        /// index selects which attribute to read. The type, value and length are all written by the
        /// callee.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqGetAttribute(IntPtr hCertReq, int index, out IntPtr type, out IntPtr value, out int length);

        /// <summary>
        /// Returns the request's encoding as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqGetEncode(IntPtr hCertReq, out IntPtr encode, out int length);

        /// <summary>
        /// The attribute comes back as a single pointer named stringArray, with no count.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqGetStringAttribute(IntPtr hCertReq, int attrId, out IntPtr stringArray);

        /// <summary>
        /// Returns the subject as bytes with a length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqGetSubject(IntPtr hCertReq, out IntPtr subject, out int length);

        /// <summary>
        /// The attribute value is passed as a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqSetStringAttribute(IntPtr hCertReq, int attrId, byte[] valueBin);

        /// <summary>
        /// Same export taking a raw IntPtr, so callers can pass IntPtr.Zero or an unmanaged block
        /// they built themselves.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqSetStringAttribute(IntPtr hCertReq, int attrId, IntPtr stringArray);

        /// <summary>
        /// arg3 is a raw IntPtr, and the signed result comes back as sign and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqSign(IntPtr hCertReq, IntPtr hKeypair, int signAlgo, IntPtr arg3, out IntPtr sign, out int length);

        /// <summary>
        /// Same export with a PSSParam by reference in the fourth slot.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertReqSign(IntPtr hCertReq, IntPtr hKeypair, int arg2, ref PSSParam param, out IntPtr sign, out int length);

        /// <summary>
        /// Takes only a raw IntPtr; this is a separate export from SetAllowCertType.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertSetAllowAllCertType(IntPtr arg0);

        /// <summary>
        /// The certificate type list goes in as a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertSetAllowCertType(byte[] byteCertType);

        /// <summary>
        /// attr is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertSetCertStringAttribute(IntPtr hCert, int attrId, byte[] attr);

        /// <summary>
        /// pszConfig has no length argument.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertSetEntityUniqueIdConfig(byte[] pszConfig);

        /// <summary>
        /// config has no length argument.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertSetSelectCertConfig(byte[] config);

        /// <summary>
        /// Adds CRL bytes of length len to the verify handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyAddCRL(IntPtr hCertVerify, byte[] crl, int len);

        /// <summary>
        /// oid is sent without a length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyAddIgnoreExtension(IntPtr hCertVerify, byte[] oid);

        /// <summary>
        /// Takes a certificate handle and OCSP bytes with their length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyAddOCSP(IntPtr hCertVerify, IntPtr certHandle, byte[] ocsp, int len);

        /// <summary>
        /// time is a byte array with no length. The status and revocation pointer are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyCert(IntPtr hCertificate, byte[] time, int flag, out int status, out IntPtr revokeInfo);

        /// <summary>
        /// Same export with IntPtr arg1 in place of the time bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyCert(IntPtr hCertificate, IntPtr arg1, int flag, out int status, out IntPtr revokeInfo);

        /// <summary>
        /// Takes a pointer and its count, num, the same pair GetRevokeInfoSource writes out, and
        /// returns nothing.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKICertVerifyFreeRevokeInfoSource(IntPtr source, int num);

        /// <summary>
        /// Writes a pointer and a count.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyGetAuthPolicySet(IntPtr hCertVerify, out IntPtr value, out int count);

        /// <summary>
        /// Writes a pointer and a count for the path.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyGetCertPath(IntPtr hCertVerify, out IntPtr value, out int count);

        /// <summary>
        /// index selects the entry. source and num are written back together and can be handed as a
        /// pair to FreeRevokeInfoSource.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyGetRevokeInfoSource(IntPtr hCertVerify, int index, out IntPtr source, out int num);

        /// <summary>
        /// Writes a pointer and a count.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyGetUserPolicySet(IntPtr hCertVerify, out IntPtr value, out int count);

        /// <summary>
        /// param is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifySetParam(IntPtr hCertVerify, byte[] param);

        /// <summary>
        /// verifyTime is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifySetVerifyTime(IntPtr hCertVerify, byte[] verifyTime);

        /// <summary>
        /// pwd has no length, and retryNumber is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertVerifyUserPIN(IntPtr hCert, byte[] pwd, out int retryNumber);

        #endregion

        #region Msg

        /// <summary>
        /// fileName is a .NET string, copied to a null-terminated string in the default ANSI
        /// character set; on .NET outside Windows that default is UTF-8. The copy lives only for
        /// the duration of the call. The other certificates here are a raw IntPtr with an int
        /// count.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgAuthenticodeSign(string fileName, int flag, int hashAlgo, int signAlgo, IntPtr cert, IntPtr arg5, int arg6, IntPtr desc, IntPtr pubUrl, IntPtr tsaUrl, IntPtr arg10);

        /// <summary>
        /// Same export with otherCerts as an IntPtr[] of handles, pinned only for the call.
        /// otherCertsLen must not exceed its length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgAuthenticodeSign(string fileName, int flag, int hashAlgo, int signAlgo, IntPtr cert, IntPtr[] otherCerts, int otherCertsLen, IntPtr desc, IntPtr pubUrl, IntPtr tsaUrl, IntPtr arg10);

        /// <summary>
        /// data is a raw IntPtr, not a byte[], so the caller keeps those bytes pinned or allocated
        /// in native memory for the call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgDecodeMime(IntPtr data, int len);

        /// <summary>
        /// Adds a certificate handle to the enveloped-data handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataAddCert(IntPtr hEnvelopedData, IntPtr cert);

        /// <summary>
        /// One-shot decrypt: the ciphertext goes in with its length and the plaintext comes back as
        /// out0 and outlen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataDecrypt(IntPtr hEnvelopedData, byte[] cipher, int length, out IntPtr out0, out int outlen);

        /// <summary>
        /// Streaming decrypt step, with the same shape as the one-shot call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataDecryptUpdate(IntPtr hEnvelopedData, byte[] cipher, int length, out IntPtr out0, out int outlen);

        /// <summary>
        /// One-shot encrypt with the same shape as Decrypt.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataEncrypt(IntPtr hEnvelopedData, byte[] clear, int length, out IntPtr out0, out int outlen);

        /// <summary>
        /// Takes only the handle, so the last piece of output arrives after every Update call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataEncryptFinal(IntPtr hEnvelopedData, out IntPtr out0, out int outlen);

        /// <summary>
        /// Takes no data, yet it can still produce output through out0 and outlen. Callers keep
        /// that output as the first piece of the stream.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataEncryptInit(IntPtr hEnvelopedData, out IntPtr out0, out int outlen);

        /// <summary>
        /// Middle step between EncryptInit and EncryptFinal. Output pieces are concatenated in the
        /// order Init, each Update, Final.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataEncryptUpdate(IntPtr hEnvelopedData, byte[] clear, int length, out IntPtr out0, out int outlen);

        /// <summary>
        /// Returns the recipient infos' encoding as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataGetRecipientInfosEncode(IntPtr hEnvelopedData, out IntPtr data, out int dataLen);

        /// <summary>
        /// key goes in with keyLen, and the array is pinned only for the call.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataSetKey(IntPtr hEnvelopedData, byte[] key, int keyLen);

        /// <summary>
        /// pwdArr is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataSetPwd(IntPtr hEnvelopedData, byte[] pwdArr);

        /// <summary>
        /// The value is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgEnvelopedDataSetStringAttribute(IntPtr hEnvelopedData, int atrrId, byte[] valueBytes);

        /// <summary>
        /// Returns nothing.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKIMsgFreeEnvelopedData(IntPtr hEnvelopedData);

        /// <summary>
        /// Returns nothing.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKIMsgFreeMime(IntPtr hMime);

        /// <summary>
        /// Returns nothing.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void WeltanoPKIMsgFreeSignedData(IntPtr hSignedData);

        /// <summary>
        /// Adds a certificate recipient with ECDH-ES parameters by reference. This overload sends
        /// IntPtr arg5 and int arg6 in the header slots.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEAddCert(IntPtr hJWE, IntPtr cert, int algo, ref JWEEcdhESParam param, int certIdType, IntPtr arg5, int arg6);

        /// <summary>
        /// Same export, with a header byte array and its length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEAddCert(IntPtr hJWE, IntPtr cert, int algo, ref JWEEcdhESParam param, int certIdType, byte[] header, int headerLen);

        /// <summary>
        /// Adds a key recipient with PBKDF parameters by reference. The header slots are a raw
        /// IntPtr and an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEAddKey(IntPtr hJWE, int algo, ref PKCS5PBKDFParam param, byte[] key, int keyLen, IntPtr arg5, int arg6);

        /// <summary>
        /// Same export, with a header byte array and headerLen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEAddKey(IntPtr hJWE, int algo, ref PKCS5PBKDFParam param, byte[] key, int keyLen, byte[] header, int headerLen);

        /// <summary>
        /// Takes only the handle and writes the decrypted bytes out.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEDecrypt(IntPtr hJWE, out IntPtr outData, out int outLen);

        /// <summary>
        /// data goes in with length, and the serialized result comes back as outData and outLen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEEncrypt(IntPtr hJWE, byte[] data, int length, out IntPtr outData, out int outLen);

        /// <summary>
        /// index selects the critical header, whose value is returned as outBuf and outCnt.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEGetCriticalHeaderValue(IntPtr hJWE, int index, out IntPtr outBuf, out int outCnt);

        /// <summary>
        /// Returns the protected header bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEGetProtectedHeader(IntPtr hJWE, out IntPtr outData, out int outLen);

        /// <summary>
        /// index selects the recipient.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEGetRecipientUnprotectedHeader(IntPtr hJWE, int index, out IntPtr outData, out int outLen);

        /// <summary>
        /// Returns the shared unprotected header.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWEGetSharedUnprotectedHeader(IntPtr hJWE, out IntPtr outData, out int outLen);

        /// <summary>
        /// header goes in with an int arg2 beside it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWESetAdditionalProtectedHeader(IntPtr hJWE, byte[] header, int arg2);

        /// <summary>
        /// header goes in with an int arg2 beside it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWESetSharedUnprotectedHeader(IntPtr hJWE, byte[] header, int arg2);

        /// <summary>
        /// Decodes data of the given length according to type and returns the JWS handle directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgJWSDecode(int type, byte[] data, int length);

        /// <summary>
        /// index selects a signature entry. Type, algorithm and a parameter-list pointer are
        /// written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSGetAlgo(IntPtr hJWS, int index, out int type, out int cAlgo, out IntPtr paraList);

        /// <summary>
        /// index selects the critical header value.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSGetCriticalHeaderValue(IntPtr hJWS, int index, out IntPtr outData, out int outLen);

        /// <summary>
        /// Returns the payload bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSGetPayload(IntPtr hJWS, out IntPtr outData, out int outLen);

        /// <summary>
        /// index selects the signature whose protected header is returned.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSGetProtectedHeader(IntPtr hJWS, int index, out IntPtr outData, out int outLen);

        /// <summary>
        /// index selects the signature whose unprotected header is returned.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSGetUnprotectedHeader(IntPtr hJWS, int index, out IntPtr outData, out int outLen);

        /// <summary>
        /// The MAC key goes in with keyLen. arg2 is a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSMac(IntPtr hJWS, int algo, IntPtr arg2, byte[] key, int keyLen, out IntPtr outSig, out int outSigLen);

        /// <summary>
        /// header goes in with an int arg2 beside it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSSetAdditionalProtectedHeader(IntPtr hJWS, byte[] header, int arg2);

        /// <summary>
        /// data goes in with length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSSetPayload(IntPtr hJWS, byte[] data, int length);

        /// <summary>
        /// header goes in with an int arg2 beside it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSSetUnprotectedHeader(IntPtr hJWS, byte[] header, int arg2);

        /// <summary>
        /// Signs with a certificate handle and a PSSParam by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSSign(IntPtr hJWS, IntPtr cert, int algo, ref PSSParam sc, out IntPtr outSig, out int outSigLen);

        /// <summary>
        /// Same export with IntPtr arg3, so IntPtr.Zero can stand in for the parameter block.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWSSign(IntPtr hJWS, IntPtr cert, int algo, IntPtr arg3, out IntPtr outSig, out int outSigLen);

        /// <summary>
        /// cekAlgo and kekAlgo are separate ints. arg4 is a raw IntPtr, and the encoding is written
        /// out.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTEncryptByCert(IntPtr hJWT, int cekAlgo, IntPtr cert, int kekAlgo, IntPtr arg4, int certIdType, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// Same export with JWEEcdhESParam by reference in that slot.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTEncryptByCert(IntPtr hJWT, int cekAlgo, IntPtr cert, int kekAlgo, ref JWEEcdhESParam param, int certIdType, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// Key-based form; arg3 is a raw IntPtr and key goes in with keyLen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTEncryptByKey(IntPtr hJWT, int cekAlgo, int kekAlgo, IntPtr arg3, byte[] key, int keyLen, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// Same export with a PKCS5PBKDFParam by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTEncryptByKey(IntPtr hJWT, int cekAlgo, int kekAlgo, ref PKCS5PBKDFParam param, byte[] key, int keyLen, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// Returns the claims encoding.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTGetClaimsEncode(IntPtr hJWT, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// name has no length, and outValue is a pointer with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTGetClaimValue(IntPtr hJWT, byte[] name, out IntPtr outValue);

        /// <summary>
        /// Returns the full encoding.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTGetEncode(IntPtr hJWT, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// Returns the header bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTGetHeader(IntPtr hJWT, out IntPtr outHeader, out int outHeaderLen);

        /// <summary>
        /// The key goes in with keyLen. arg2 is a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTMac(IntPtr hJWT, int osalgo, IntPtr arg2, byte[] key, int keyLen, out IntPtr outMac, out int outMacLen);

        /// <summary>
        /// header goes in with an int arg2 beside it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTSetAdditionalProtectedHeader(IntPtr hJWT, byte[] header, int arg2);

        /// <summary>
        /// Both name and value are byte arrays without lengths.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTSetClaim(IntPtr hJWE, byte[] name, byte[] value);

        /// <summary>
        /// Signs with a PSSParam by reference and a certIdType, and returns outJWT and its length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTSign(IntPtr hJWT, IntPtr cert, int algo, ref PSSParam sc, int certIdType, out IntPtr outJWT, out int outJWTLen);

        /// <summary>
        /// Same export with IntPtr arg3 in the parameter slot.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgJWTSign(IntPtr hJWT, IntPtr cert, int algo, IntPtr arg3, int certIdType, out IntPtr outJWT, out int outJWTLen);

        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeAddHeader(IntPtr hMime, int pos, byte[] name, byte[] value, IntPtr @params, int paramLen);

        /// <summary>
        /// Same export with an IntPtr[], pinned only for the call. paramLen must not exceed its
        /// length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeAddHeader(IntPtr hMime, int pos, byte[] name, byte[] value, IntPtr[] @params, int paramLen);

        /// <summary>
        /// pos is an int, and the header is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeAddHeaderString(IntPtr hMime, int pos, byte[] header);

        /// <summary>
        /// Links a sub-entity handle under hMime.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeAddSubEntity(IntPtr hMime, IntPtr hSubMime);

        /// <summary>
        /// Decrypts with a device and certificate handle. The plaintext is written to buf and
        /// bufLen, and an enveloped-data handle is written to hEnvelopedData.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeDecrypt(IntPtr hMime, IntPtr hDevice, IntPtr cert, out IntPtr buf, out int bufLen, out IntPtr hEnvelopedData);

        /// <summary>
        /// Accepts an enveloped-data handle of the kind MimeDecrypt writes out, together with the
        /// MIME handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeDecryptByEnvelopedDataHandle(IntPtr hMime, IntPtr hEnvelopedData, out IntPtr buf, out int bufLen);

        /// <summary>
        /// index selects the header to delete.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeDeleteHeader(IntPtr hMime, int index);

        /// <summary>
        /// Returns the MIME encoding as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeEncode(IntPtr hMime, out IntPtr outData, out int outDataLen);

        /// <summary>
        /// The result is a single output handle, not bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeEncrypt(IntPtr hMime, IntPtr hEnvelopedData, out IntPtr hOutData);

        /// <summary>
        /// Returns the body as buf and nBufLen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeGetBody(IntPtr hMime, out IntPtr buf, out int nBufLen);

        /// <summary>
        /// Returns a pointer to the boundary directly, with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgMimeGetBoundary(IntPtr hMime);

        /// <summary>
        /// index selects the header. Name, value and a parameter pointer with its count, paramNum,
        /// are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeGetHeader(IntPtr hMime, int index, out IntPtr name, out IntPtr value, out IntPtr param, out int paramNum);

        /// <summary>
        /// Returns the count as the int result. It is the natural bound for the index taken by
        /// GetHeader, GetHeaderString and DeleteHeader.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeGetHeaderCount(IntPtr hMime);

        /// <summary>
        /// i selects the header, and the result is a pointer returned directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgMimeGetHeaderString(IntPtr hMime, int i);

        /// <summary>
        /// i selects the sub-entity, and its handle is returned directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgMimeGetSubEntity(IntPtr hMime, int i);

        /// <summary>
        /// Returns the sub-entity count as the int result, the range for i in GetSubEntity.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeGetSubEntityCount(IntPtr hMime);

        /// <summary>
        /// The type is the int result.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeGetType(IntPtr hMime);

        /// <summary>
        /// data is a raw IntPtr with len. The charset pointer, encode int and output bytes are all
        /// written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeHeaderExtsDecode(IntPtr data, int len, out IntPtr charset, out int encode, out IntPtr outData, out int outLen);

        /// <summary>
        /// charset is a byte array with no length, and data is a raw IntPtr with len.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeHeaderExtsEncode(byte[] charset, int encode, IntPtr data, int len, out IntPtr outData, out int outLen);

        /// <summary>
        /// The answer is the int result.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeIsEncrypt(IntPtr hMime);

        /// <summary>
        /// isDetached is written back alongside the int result.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeIsSign(IntPtr hMime, out int isDetached);

        /// <summary>
        /// data is a raw IntPtr, so it must be pinned or native memory.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeQuotedPrintableDecode(IntPtr data, int len, out IntPtr outData, out int outLen);

        /// <summary>
        /// Same IntPtr-in, pointer-and-length-out shape as the decode.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeQuotedPrintableEncode(IntPtr data, int len, out IntPtr outData, out int outLen);

        /// <summary>
        /// body goes in with length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeSetBody(IntPtr hMime, byte[] body, int length);

        /// <summary>
        /// boundary has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeSetBoundary(IntPtr hMime, byte[] boundary);

        /// <summary>
        /// detached is an int. The signed MIME result is an output handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeSign(IntPtr hMime, IntPtr hSignedData, int detached, out IntPtr hOutData);

        /// <summary>
        /// header has no length, and content is a pointer with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeTrimHeaderComment(byte[] header, out IntPtr content);

        /// <summary>
        /// Verifies with a certificate handle and writes a detached flag, the signed bytes as
        /// tbsBuf and tbsLength, and one more pointer, ptr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeVerify(IntPtr hMime, IntPtr cert, out int isDetached, out IntPtr tbsBuf, out int tbsLength, out IntPtr ptr);

        /// <summary>
        /// Same outputs as MimeVerify except the trailing pointer, taking an existing signed-data
        /// handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgMimeVerifyBySignedDataHandle(IntPtr hMime, IntPtr hSignedData, out int isDetached, out IntPtr tbsBuf, out int tbsLength);

        /// <summary>
        /// content is a raw IntPtr with length. The three byte arrays have no lengths.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgNewAttachMime(int isBinary, byte[] contentType, byte[] charset, byte[] fileName, IntPtr content, int length);

        /// <summary>
        /// Returns an enveloped-data handle directly. isEncrypt is an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgNewEnvelopedData(int isEncrypt);

        /// <summary>
        /// Returns a MIME handle for the given type.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgNewMime(int type);

        /// <summary>
        /// Returns a signed-data handle directly. isSign is an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgNewSignedData(int isSign);

        /// <summary>
        /// longLength is a 64-bit long, while tbs is a managed array whose length cannot exceed int
        /// range. tsaUrl has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddArchiveTimeStampV3(IntPtr hSignedData, byte[] tbs, long longLength, int index, int hashAlgo, byte[] tsaUrl);

        /// <summary>
        /// The hash-value form of the call above: hashValue goes in with hashValueLen, and index
        /// and hashAlgo precede it.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddArchiveTimeStampV3ByHashValue(IntPtr hSignedData, int index, int hashAlgo, byte[] hashValue, int hashValueLen, byte[] tsaUrl);

        /// <summary>
        /// CRL bytes go in with len.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddCRL(IntPtr hSignedData, byte[] crl, int len);

        /// <summary>
        /// ocspCert is a raw handle, and ocspResp goes in with length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddOCSP(IntPtr hSignedData, int flag, IntPtr ocspCert, byte[] ocspResp, int length);

        /// <summary>
        /// Adds a root certificate handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddRootCert(IntPtr hSignedData, IntPtr rootCert);

        /// <summary>
        /// type has no length, and attrValue goes in with attrValueLen. index selects the signer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddSignedAttribute(IntPtr hSignedData, int index, byte[] type, byte[] attrValue, int attrValueLen);

        /// <summary>
        /// Same shape as AddSignedAttribute.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAddUnsignedAttribute(IntPtr hSignedData, int index, byte[] type, byte[] attrValue, int attrValueLen);

        /// <summary>
        /// index selects the signer. tsaUrl has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataAttachSignatureTimeStamp(IntPtr hSignedData, int index, int hashAlgo, byte[] tsaUrl);

        /// <summary>
        /// cert is a handle, and pw is a byte array with no length. The result comes back as
        /// ret_value and ret_len.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataCountersign(IntPtr hSignedData, int index, int algo, IntPtr cert, byte[] pw, out IntPtr ret_value, out int ret_len);

        /// <summary>
        /// Separate export from Countersign; the password slot becomes IntPtr arg4.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataCountersignWithoutPwd(IntPtr hSignedData, int index, int algo, IntPtr cert, IntPtr arg4, out IntPtr ret_value, out int ret_len);

        /// <summary>
        /// attrEncode goes in with its length. Two pointers and a count, num, come back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataDecodeAttributeForATSHashIndexV3(byte[] attrEncode, int attrEncodeLen, out IntPtr hashAlgArr, out IntPtr hashAlgArrLen, out int num);

        /// <summary>
        /// index selects the signer, and attrType has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataDeleteUnsignedAttribute(IntPtr hSignedData, int index, byte[] attrType);

        /// <summary>
        /// Returns the encoding as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataEncode(IntPtr hSignedData, out IntPtr value, out int length);

        /// <summary>
        /// Writes a pointer and a certificate count.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetCertificates(IntPtr hSignedData, out IntPtr value, out int count);

        /// <summary>
        /// Writes two pointers, crls and lens, and one count.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetCRLs(IntPtr hSignedData, out IntPtr crls, out IntPtr lens, out int count);

        /// <summary>
        /// index selects the signer, and hCert is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetEncCert(IntPtr hSignedData, int index, out IntPtr hCert);

        /// <summary>
        /// Writes two pointers and a count, num.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetRevocationInfoChoices(IntPtr hSignedData, out IntPtr revocInfoChoices, out IntPtr revocInfoChoicesLen, out int num);

        /// <summary>
        /// index selects the signer and attrIndex selects the attribute. The type, value and length
        /// are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetSignedAttribute(IntPtr hSignedData, int index, int attrIndex, out IntPtr type, out IntPtr value, out int length);

        /// <summary>
        /// The value comes back as a pointer with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetStringAttribute(IntPtr hSignedData, int atrrId, int index, out IntPtr value);

        /// <summary>
        /// Same shape as GetSignedAttribute.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetUnsignedAttribute(IntPtr hSignedData, int index, int attrIndex, out IntPtr type, out IntPtr value, out int length);

        /// <summary>
        /// Returns the encoding of the selected attribute.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataGetUnsignedAttributeEncode(IntPtr hSignedData, int index, int attrIndex, out IntPtr outEncode, out int outEncodeLen);

        /// <summary>
        /// Each entry of cPtrs and oPtrs is a pointer to native bytes, with the matching int in
        /// cLengths or oLengths. cNum and oNum must not exceed their arrays' lengths, since only
        /// array addresses are passed.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchival(IntPtr hSignedData, int index, IntPtr[] cPtrs, int[] cLengths, int cNum, IntPtr[] oPtrs, int[] oLengths, int oNum);

        /// <summary>
        /// Only the CRL arrays are managed here; the OCSP slots are raw IntPtr values and an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchivalOnlyCRL(IntPtr hSignedData, int index, IntPtr[] cPtrs, int[] cLengths, int cNum, IntPtr arg5, IntPtr arg6, int arg7);

        /// <summary>
        /// Only the OCSP arrays are managed here; the CRL slots are raw IntPtr values and an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetAdbeRevocationInfoArchivalOnlyOCSP(IntPtr hSignedData, int index, IntPtr arg2, IntPtr arg3, int arg4, IntPtr[] oPtrs, int[] oLengths, int oNum);

        /// <summary>
        /// index selects the signer. tsaUrl has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetContentTimeStamp(IntPtr hSignedData, int index, int hashAlgo, byte[] tsaUrl);

        /// <summary>
        /// pwd is a byte array with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetSignCert(IntPtr hSignedData, IntPtr cert, byte[] pwd);

        /// <summary>
        /// Separate export from SetSignCert, with the password slot as a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetSignCertWithoutPwd(IntPtr hSignedData, IntPtr cert, IntPtr pwd);

        /// <summary>
        /// val has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSetStringAttribute(IntPtr hSignedData, int atrrId, int index, byte[] val);

        /// <summary>
        /// This overload sends IntPtr arg1 and int arg2 in the data slots, so IntPtr.Zero can be
        /// passed.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSign(IntPtr hSignedData, IntPtr arg1, int arg2, out IntPtr signature, out int signatureLength);

        /// <summary>
        /// Same export with tbs as a managed array and its length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSign(IntPtr hSignedData, byte[] tbs, int length, out IntPtr signature, out int signatureLength);

        /// <summary>
        /// Takes only the handle and writes the final part.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignFinal(IntPtr hSignedData, out IntPtr value, out int ret_len);

        /// <summary>
        /// Takes no data but still writes output. Callers concatenate the Init, Update and Final
        /// outputs in that order.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignInit(IntPtr hSignedData, out IntPtr value, out int ret_len);

        /// <summary>
        /// tbs goes in with length, and output is written for this step.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignUpdate(IntPtr hSignedData, byte[] tbs, int length, out IntPtr value, out int ret_len);

        /// <summary>
        /// name has no length. The data slots are IntPtr arg2 and int arg3.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignWithTimeStamp(IntPtr hSignedData, byte[] name, IntPtr arg2, int arg3, out IntPtr ret_value, out int ret_len);

        /// <summary>
        /// Same export with tbs as a byte array and its length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignWithTimeStamp(IntPtr hSignedData, byte[] name, byte[] tbs, int length, out IntPtr ret_value, out int ret_len);

        /// <summary>
        /// name has no length, and the final part is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignWithTimeStampFinal(IntPtr hSignedData, byte[] name, out IntPtr value, out int ret_len);

        /// <summary>
        /// Separate export from SignWithTimeStampFinal, with the name slot as a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignWithTimeStampFinalWithoutTsaName(IntPtr hSignedData, IntPtr arg1, out IntPtr value, out int ret_len);

        /// <summary>
        /// Raw IntPtr in both the name and data slots.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignWithTimeStampWithoutTsaName(IntPtr hSignedData, IntPtr arg1, IntPtr arg2, int arg3, out IntPtr ret_value, out int ret_len);

        /// <summary>
        /// Same export with a raw name slot and tbs as a byte array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataSignWithTimeStampWithoutTsaName(IntPtr hSignedData, IntPtr arg1, byte[] tbs, int length, out IntPtr ret_value, out int ret_len);

        /// <summary>
        /// signature goes in with length. The signed content is written to tbs and tbslen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataVerify(IntPtr hSignedData, byte[] signature, int length, out IntPtr tbs, out int tbslen);

        /// <summary>
        /// Streaming verify step with the same shape as Verify.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgSignedDataVerifyUpdate(IntPtr hSignedData, byte[] signature, int length, out IntPtr out1, out int retlen);

        /// <summary>
        /// oid has no length. extValue goes in with its length, and arg2 is an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampAddReqExt(IntPtr hTimeStamp, byte[] oid, int arg2, byte[] extValue, int extValueLen);

        /// <summary>
        /// Returns the imprint bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampGetMessageImprint(IntPtr hTimeStamp, out IntPtr messageImprint, out int length);

        /// <summary>
        /// Returns the nonce bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampGetNonce(IntPtr hTimeStamp, out IntPtr outNonce, out int outNonceLen);

        /// <summary>
        /// Returns a pointer directly with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgTimeStampGetPolicy(IntPtr hTimeStamp);

        /// <summary>
        /// Returns the request encoding, the bytes to send to a time-stamp service.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampGetReqEncode(IntPtr hTimeStamp, out IntPtr outReq, out int outReqLen);

        /// <summary>
        /// Returns a pointer directly with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgTimeStampGetSerialNumber(IntPtr hTimeStamp);

        /// <summary>
        /// Returns a pointer directly with no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIMsgTimeStampGetTime(IntPtr hTimeStamp);

        /// <summary>
        /// Returns the token bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampGetTimeStampToken(IntPtr hTimeStamp, out IntPtr timeStampToken, out int length);

        /// <summary>
        /// Takes response bytes with respLen. A status enum, the token pointer and its length are
        /// written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampGetTimeStampTokenFromResponse(byte[] resp, int respLen, out int statusEnum, out IntPtr outToken, out int outTokenLen);

        /// <summary>
        /// Takes a raw IntPtr arg1 beside the handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampSetDefaultTSA(IntPtr hTimeStamp, IntPtr arg1);

        /// <summary>
        /// policyArr has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampSetPolicy(IntPtr hTimeStamp, byte[] policyArr);

        /// <summary>
        /// url has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIMsgTimeStampSetTSA(IntPtr hTimeStamp, byte[] url);

        #endregion

        #region Config

        /// <summary>
        /// No arguments; returns a pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIConfigGetConfig();

        /// <summary>
        /// No arguments; returns a pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIConfigGetFilterCertCondition();

        /// <summary>
        /// Takes a certificate handle and writes one pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigGetPublicKeyEncryptAlgo(IntPtr cert, out IntPtr outParam);

        /// <summary>
        /// No arguments; returns a pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIConfigGetSelectCertPolicy();

        /// <summary>
        /// Takes a certificate handle and writes one pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigGetSignAlgo(IntPtr cert, out IntPtr outParam);

        /// <summary>
        /// config has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigSetConfig(byte[] config);

        /// <summary>
        /// Raw IntPtr overload, so IntPtr.Zero can be passed.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigSetFilterCertCondition(IntPtr arg0);

        /// <summary>
        /// Same export with the condition as a byte array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigSetFilterCertCondition(byte[] condition);

        /// <summary>
        /// publicKeyType has no length, and algo is an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigSetPublicKeyEncryptAlgo(byte[] publicKeyType, int algo);

        /// <summary>
        /// policy has no length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigSetSelectCertPolicy(byte[] policy);

        /// <summary>
        /// publicKeyType has no length, and algo is an int.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIConfigSetSignAlgo(byte[] publicKeyType, int algo);

        #endregion

        #region App

        /// <summary>
        /// cipherText goes in with length. The result is written to outCert and outCertLen.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppCertDecrypt(IntPtr cert, byte[] cipherText, int length, out IntPtr outCert, out int outCertLen);

        /// <summary>
        /// clearText goes in with length, and the ciphertext comes back as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppCertEncrypt(IntPtr cert, byte[] clearText, int length, out IntPtr outEncrypt, out int outEncryptLen);

        /// <summary>
        /// pwd has no length, and the key-pair handle is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppCertGetKeypair(IntPtr cert, byte[] pwd, out IntPtr outKeypair);

        /// <summary>
        /// oid has no length. Returns a pointer directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIAppCertGetStringExtension(IntPtr cert, byte[] oid);

        /// <summary>
        /// No inputs; writes a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppDeviceGetDeviceId(out IntPtr outDeviceId, out int outDeviceIdLen);

        /// <summary>
        /// Both id and pwd lack lengths. retryNum is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppDeviceVerifyPwd(byte[] id, byte[] pwd, out int retryNum);

        /// <summary>
        /// Writes both the plaintext pair and an enveloped-data handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppEnvelopedDataDecrypt(byte[] cipherText, int length, out IntPtr outData, out int outDataLen, out IntPtr hEnvelopedData);

        /// <summary>
        /// Writes the ciphertext pair and an enveloped-data handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppEnvelopedDataEncrypt(IntPtr cert, byte[] clearText, int length, out IntPtr outData, out int outDataLen, out IntPtr outEnvelopedData);

        /// <summary>
        /// Raw IntPtr form of the condition slot.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIAppGetUserCert(int type, IntPtr arg1);

        /// <summary>
        /// Same export with the condition as a byte array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIAppGetUserCert(int type, byte[] condition);

        /// <summary>
        /// No arguments; returns a pointer.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIAppGetVersionInfo();

        /// <summary>
        /// tbs goes in with length, and the signature comes back as a pointer and length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppSign(IntPtr cert, byte[] tbs, int length, out IntPtr outSign, out int outSignLen);

        /// <summary>
        /// Takes a signed-data handle and writes new bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppSignedDataAttachTimeStamp(IntPtr hSignedData, out IntPtr outSignedData, out int outSignedDataLen);

        /// <summary>
        /// Writes the encoded result and a signed-data handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppSignedDataSign(IntPtr cert, int arg1, byte[] tbs, int length, out IntPtr outSd, out int outSdLen, out IntPtr outSignedData);

        /// <summary>
        /// Writes the response bytes and a time-stamp handle.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIAppTimeStampGetToken(byte[] data, int length, out IntPtr oResp, out int oRespLen, out IntPtr hTimeStamp);

        #endregion

        #region SM9

        /// <summary>
        /// c goes in with cLen. The key is written to pkey, which must point to keyLen bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_decrypt_key(IntPtr userKey, int hashAlgo, byte[] c, int cLen, int keyLen, IntPtr pkey);

        /// <summary>
        /// id goes in with idLen. pkey and reslen are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_generate_key(IntPtr masterKey, byte[] id, int idLen, int hashAlgo, int keyLen, out IntPtr pkey, out int reslen);

        /// <summary>
        /// Writes the exported key pair bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_masterkey_export_keypair(IntPtr key, out IntPtr outKeypair, out int outKeypairLen);

        /// <summary>
        /// Writes the exported public key bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_masterkey_export_publickey(IntPtr key, out IntPtr outPublickey, out int outPublickeyLen);

        /// <summary>
        /// Returns nothing.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void weltano_sm9_masterkey_free(IntPtr sm9MasterKey);

        /// <summary>
        /// Takes a user-key handle and returns a master-key handle directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr weltano_sm9_masterkey_getfromuserkey(IntPtr sm9UserKey);

        /// <summary>
        /// data goes in with length, and the handle is returned directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr weltano_sm9_masterkey_import_keypair(byte[] data, int length);

        /// <summary>
        /// Same shape as import_keypair.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr weltano_sm9_masterkey_import_publickey(byte[] data, int length);

        /// <summary>
        /// data goes in with length, and the signature is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_sign(IntPtr userKey, int hashAlgo, byte[] data, int length, out IntPtr outSign, out int outSignLen);

        /// <summary>
        /// Takes a hash handle instead of data bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_signhash(IntPtr userKey, IntPtr hHash, out IntPtr outSign, out int outSignLen);

        /// <summary>
        /// Writes the user key bytes.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_userkey_export(IntPtr key, out IntPtr outUserKey, out int outUserKeyLen);

        /// <summary>
        /// Returns nothing.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern void weltano_sm9_userkey_free(IntPtr handle);

        /// <summary>
        /// id goes in with idLen. The new user key is written to outUserKey.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_userkey_generate(IntPtr sm9MasterKey, int hashAlgo, byte[] id, int idLen, out IntPtr outUserKey);

        /// <summary>
        /// Writes the id bytes and their length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_userkey_getid(IntPtr key, out IntPtr outId, out int outIdLen);

        /// <summary>
        /// data goes in with length, and a handle is returned.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr weltano_sm9_userkey_import(byte[] data, int length);

        /// <summary>
        /// id, data and sign each go in with their own length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_verify(IntPtr masterKey, byte[] id, int idLen, int hashAlgo, byte[] data, int length, byte[] sign, int signLen);

        /// <summary>
        /// Takes a hash handle instead of data bytes. id and sign carry lengths.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int weltano_sm9_verifyhash(IntPtr masterKey, byte[] id, int idLen, IntPtr hHash, byte[] sign, int signLen);

        #endregion

        #region Other

        /// <summary>
        /// Takes SM2SignParam by reference. z and zlen are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIComputeSM2Z(IntPtr hPublicKey, int hashAlgo, ref SM2SignParam param, out IntPtr z, out int zlen);

        /// <summary>
        /// ext goes in with extlen, and the result bytes are written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIDecodeStringExtension(int type, byte[] ext, int extlen, out IntPtr result, out int length);

        /// <summary>
        /// der goes in with length, and the JSON bytes come back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIDer2Json(byte[] der, int length, out IntPtr outJson, out int outJsonLen);

        /// <summary>
        /// Each item's pointer in itemsArray pairs with the same-index length in itemsLen.
        /// itemCount must not exceed either array's length.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIEncodeSetOf(IntPtr[] itemsArray, int[] itemsLen, int itemCount, out IntPtr encodedSetOf, out int encodedSetOfLen);

        /// <summary>
        /// Raw IntPtr overload of the same export.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIEncodeSetOf(IntPtr arg0, IntPtr arg1, int arg2, out IntPtr encodedSetOf, out int encodedSetOfLen);

        /// <summary>
        /// buf goes in with len, and encodeLen is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIGetDerEncodeLength(byte[] buf, int len, out int encodeLen);

        /// <summary>
        /// Takes an int code and returns a pointer to be read with Marshal.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIGetErrorMsg(int errorCode);

        /// <summary>
        /// No arguments; the value is the int result.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIGetLastError();

        /// <summary>
        /// str goes in with strLen, and the DER bytes come back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIJson2Der(byte[] str, int strLen, out IntPtr outDer, out int outDerLen);

        /// <summary>
        /// The key is written to keyData, which must hold keyLen bytes. This overload takes
        /// PKCS5PBKDFParam by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKDF(int kdfAlgo, ref PKCS5PBKDFParam param, byte[] data, int length, int keyLen, IntPtr keyData);

        /// <summary>
        /// Same export with PKCS12KDFParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKDF(int arg0, ref PKCS12KDFParam param, byte[] pwdBin, int pwdBinLen, int keyLen, IntPtr keyData);

        /// <summary>
        /// Same export with DHKDFParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKDF(int arg0, ref DHKDFParam param, byte[] data, int length, int keyLen, IntPtr keyData);

        /// <summary>
        /// Same export with ECCKDFParam.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKDF(int arg0, ref ECCKDFParam param, byte[] data, int length, int keyLen, IntPtr keyData);

        /// <summary>
        /// kek and keywrap go in with their lengths. cek is written back. arg2 is a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKeyUnwrap(int algo, int arg1, IntPtr arg2, byte[] kek, int kekLen, byte[] keywrap, int keywrapLen, out IntPtr cek, out int cekLen);

        /// <summary>
        /// RC2 form with effBits by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKeyUnwrapRC2(int algo, int arg1, ref int effBits, byte[] kek, int kekLen, byte[] keywrap, int keywrapLen, out IntPtr cek, out int cekLen);

        /// <summary>
        /// kek and cek go in with their lengths. keywrap is written back.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKeyWrap(int algo, int arg1, IntPtr arg2, byte[] kek, int kekLen, byte[] cek, int cekLen, out IntPtr keywrap, out int keywrapLen);

        /// <summary>
        /// RC2 form with effBits by reference.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKIKeyWrapRC2(int algo, int arg1, ref int effBits, byte[] kek, int kekLen, byte[] cek, int cekLen, out IntPtr keywrap, out int keywrapLen);

        /// <summary>
        /// type has no length, and the expression slot is a raw IntPtr.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKISelectCert(byte[] type, IntPtr arg1, out IntPtr value);

        /// <summary>
        /// Same export with expr as a byte array.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKISelectCert(byte[] type, byte[] expr, out IntPtr value);

        /// <summary>
        /// title and msg are marshaled as default ANSI-charset copies. cerArray is a raw pointer
        /// with count, and the result is returned directly.
        /// </summary>
        [DllImport("WeltanoPKI", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKIUISelectCert(IntPtr hParentWnd, string title, string msg, IntPtr cerArray, int count);

        #endregion
    }
}
