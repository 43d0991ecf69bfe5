using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace PelbeVan.Core.Licensing;

/// <summary>Checks Ed25519 signatures against one public key.</summary>
public sealed class Ed25519Verifier
{
    private readonly Ed25519PublicKeyParameters _key;

    private Ed25519Verifier(Ed25519PublicKeyParameters key) => _key = key;

    /// <summary>64 hex characters, the 32-byte public key. Throws <see cref="ArgumentException"/> otherwise.</summary>
    public static Ed25519Verifier FromHex(string hex)
    {
        byte[] raw;
        try { raw = Convert.FromHexString(hex ?? ""); }
        catch (FormatException ex) { throw new ArgumentException("Public key is not hex.", nameof(hex), ex); }
        if (raw.Length != Ed25519PublicKeyParameters.KeySize)
            throw new ArgumentException("Public key must be 32 bytes.", nameof(hex));
        // The constructor refuses a value that is not a point of the curve.
        return new Ed25519Verifier(new Ed25519PublicKeyParameters(raw));
    }

    public bool Verify(byte[] data, byte[] signature)
    {
        if (signature.Length != 64)
            return false;
        var signer = new Ed25519Signer();
        signer.Init(false, _key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }
}
