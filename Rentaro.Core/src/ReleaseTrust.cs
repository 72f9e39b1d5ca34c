using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Rentaro.Core;

/// <summary>
/// The updater's single trust root. Authenticity is the publisher's detached ES256
/// signature over the exact feed bytes checked against a SubjectPublicKeyInfo PEM.
/// </summary>
public sealed class ReleaseTrust
{
    public ReleaseTrust(string publicKeyPem) => this.publicKeyPem = publicKeyPem;

    /// <summary>Trusted only for the one exact Rentaro voice-runtime package and SHA-256 transferred in the signed feed.</summary>
    public static bool ValidAsset(string packageId, string fileName, string sha256, long size) =>
        packageId == "Rentaro.Voice"
        && size > 0
        && size <= MaxPackageBytes
        && Regex.IsMatch(fileName, "\\ARentaro\\.Voice-[A-Za-z0-9_.-]+\\.nupkg\\z", RegexOptions.CultureInvariant)
        && Regex.IsMatch(sha256, "\\A[0-9a-fA-F]{64}\\z", RegexOptions.CultureInvariant);

    /// <summary>Generous for a voice runtime; blocks an untrusted feed steering an unbounded download.</summary>
    public const long MaxPackageBytes = 512L * 1024 * 1024;

    private readonly string publicKeyPem;

    /// <summary>The ship binary that carries the real root. Never a trust decision from outside.</summary>
    public static ReleaseTrust Production { get; } = LoadProduction();

    private static ReleaseTrust LoadProduction()
    {
        // The name must match the embedded PEM; if it is absent, the failure surfaces when
        // Production is first read.
        using var stream = typeof(ReleaseTrust).Assembly.GetManifestResourceStream("Rentaro.UpdatePublicKey.pem")!;
        using var reader = new StreamReader(stream);
        return new ReleaseTrust(reader.ReadToEnd());
    }

    /// <summary>
    /// Every rejection throws CryptographicException; returning normally is the only success
    /// signal.
    /// </summary>
    public void VerifyFeed(ReadOnlySpan<byte> feed, string base64Signature)
    {
        // Explicit bounds, checked before anything is decoded or verified.
        if (feed.Length is > 512 * 1024 or 0 || base64Signature.Length > 256)
            throw new CryptographicException("Invalid signed feed size.");

        byte[] signature;
        // Trim accepts a signature with surrounding whitespace, such as a trailing newline.
        try { signature = Convert.FromBase64String(base64Signature.Trim()); }
        catch (FormatException e) { throw new CryptographicException("Invalid feed signature encoding.", e); }

        using var key = ECDsa.Create();
        // The PEM is parsed on each call, so a malformed key fails here rather than at
        // construction.
        key.ImportFromPem(publicKeyPem);
        // Expects a DER-encoded signature, not raw r||s concatenation; other encodings fail
        // verification.
        if (!key.VerifyData(feed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new CryptographicException("Release signature is not trusted.");
    }
}
