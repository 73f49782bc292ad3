using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using HashAlgorithmName = System.Security.Cryptography.HashAlgorithmName;

namespace UtaMotion;

// What .NET Framework 4.8 lacks of the members Studio.cs calls, where the Polyfill package has none.

/// <summary>The generated ApplicationConfiguration of .NET 6 and later, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// The ECDsa members VerifyKey calls, over BouncyCastle: .NET Framework has no
/// ImportSubjectPublicKeyInfo or span VerifyData, and Mono's ECDsa.Create() is not implemented.
/// </summary>
internal sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? key;

    public static ECDsa Create() => new();
    public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        key = PublicKeyFactory.CreateKey(source); bytesRead = source.Length;
    }
    // The signature is r and s back to back (IEEE P1363), as .NET reads it by default.
    public bool VerifyData(byte[] data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm)
    {
        var signer = SignerUtilities.GetSigner(hashAlgorithm.Name + "withPLAIN-ECDSA");
        signer.Init(false, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature.ToArray());
    }
    public void Dispose() { }
}
