/*
 * Encrypts and decrypts byte arrays with Windows DPAPI, mixing in a fixed entropy value. Protect
 * and Unprotect both go through Run, which pins the input and the entropy and passes them to
 * crypt32 as blob structs. Run then copies the native result into a managed array and releases the
 * native buffer. On other platforms it throws before any native call.
 */
namespace PelbeVan.Core.Licensing;

using System.Runtime.InteropServices;

/// <summary>Chiffre avec DPAPI en portée utilisateur : lisible par tout processus du même login Windows.</summary>
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy, so changing this text makes data already
    /// stored impossible to unprotect.
    /// </summary>
    internal const string EntropyText = "Pulsar.License.v1";
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(EntropyText);

    public byte[] Protect(byte[] data) => Run(data, protect: true);
    public byte[] Unprotect(byte[] data) => Run(data, protect: false);

    private static byte[] Run(byte[] input, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI n'existe que sous Windows.");

        // Pinning keeps the garbage collector from moving the arrays while native code reads their
        // addresses; the outer finally releases both handles.
        var h1 = GCHandle.Alloc(input, GCHandleType.Pinned);
        var h2 = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob { cbData = input.Length, pbData = h1.AddrOfPinnedObject() };
            var entBlob = new DataBlob { cbData = Entropy.Length, pbData = h2.AddrOfPinnedObject() };
            var outBlob = new DataBlob();

            // CRYPTPROTECT_UI_FORBIDDEN (0x1) : jamais de boîte de consentement.
            bool ok = protect
                ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero, 0x1, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero, 0x1, ref outBlob);

            // GetLastWin32Error returns the DPAPI error code here only because both imports
            // declare SetLastError = true.
            if (!ok)
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

            try
            {
                var result = new byte[outBlob.cbData];
                System.Runtime.InteropServices.Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer itself, so it is freed with LocalFree even if
                // the copy throws.
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            h1.Free();
            h2.Free();
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string? szDataDescr,
        ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, nint ppszDataDescr,
        ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Mirrors the native DATA_BLOB, a length followed by a pointer; the field order must stay as
    /// it is.
    /// </summary>
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }
}
