using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Cyvobex.Core.Update;

/// <summary>
/// Minimal minisign-format Ed25519 signing and verification for update packages.
/// Only prehashed signatures are accepted: the file's BLAKE2b-512 digest is signed, and a second
/// signature covers that file signature followed by the trusted comment.
/// </summary>
public static class UpdateSignature
{
    public const int PublicKeyLength = 32;
    const int SignatureLength = 64;
    static readonly byte[] Prehashed = "ED"u8.ToArray();

    /// <summary>Decoded field if it is exactly the expected length, otherwise null.</summary>
    public static byte[]? DecodeBase64(string? text, int expectedLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var decoded = Convert.FromBase64String(text.Trim());
            // A decoded value of any other length gives null, never an exception.
            return decoded.Length == expectedLength ? decoded : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>minisign public key id: first 8 bytes of SHA-256(public key).</summary>
    public static byte[] KeyId(byte[] publicKey) => SHA256.HashData(publicKey)[..8];

    /// <summary>The 32-byte public key of a raw Ed25519 private seed.</summary>
    public static byte[] PublicKeyFromSeed(byte[] privateSeed)
        => new Ed25519PrivateKeyParameters(privateSeed, 0).GeneratePublicKey().GetEncoded();

    /// <summary>
    /// Signs a file the way minisign does: BLAKE2b-512 the file, Ed25519 the 64-byte digest, then Ed25519
    /// that signature together with the trusted comment. The comment must be one line.
    /// </summary>
    public static string Sign(string filePath, byte[] privateSeed, string trustedComment)
    {
        // The verifier reads the comment from a single line, so an embedded line break would cut
        // it short and break the global signature.
        if (trustedComment.Contains('\n') || trustedComment.Contains('\r'))
            throw new ArgumentException("trusted comment must be one line", nameof(trustedComment));
        var publicKey = PublicKeyFromSeed(privateSeed);
        var signature = Ed25519Sign(Blake2b512(filePath), privateSeed);
        var globalSignature = Ed25519Sign(signature.Concat(Encoding.UTF8.GetBytes(trustedComment)).ToArray(), privateSeed);
        var signatureFile = "untrusted comment: signature from Cyvobex release key\n"
            + Convert.ToBase64String(Prehashed.Concat(KeyId(publicKey)).Concat(signature).ToArray())
            + "\ntrusted comment: " + trustedComment + "\n"
            + Convert.ToBase64String(globalSignature)
            + "\n";
        // The whole signature file is base64-encoded once more so it travels as one string;
        // VerifyPrehashed undoes this first.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(signatureFile));
    }

    /// <summary>
    /// The trusted comment a release signature carries by default:
    /// unix seconds, file name, version, each <c>key:value</c>. Parsed by <see cref="TrustedFields"/>.
    /// </summary>
    public static string TrustedComment(AppVersion version, string fileName, DateTimeOffset at)
        => $"timestamp:{at.ToUnixTimeSeconds()}\tfile:{fileName}\tversion:{version}";

    /// <summary>
    /// Verifies minisign signature-file content over a file. Returns the verified trusted-comment fields,
    /// or null if anything fails; <paramref name="reason"/> says which check failed.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Verify(string filePath, string sigFileBase64,
        byte[] publicKey, out string reason)
    {
        if (publicKey.Length != PublicKeyLength) { reason = "bad public key"; return null; }
        byte[] digest;
        // Only read failures become a reason; FileNotFoundException is an IOException and is
        // covered too.
        try { digest = Blake2b512(filePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { reason = "cannot read file: " + ex.Message; return null; }
        // The expected id comes from the same key, so the id check here rejects only signatures
        // made with a different key.
        return VerifyPrehashed(digest, sigFileBase64, publicKey, KeyId(publicKey), out reason);
    }

    /// <summary>
    /// Same as <see cref="Verify"/> but over a precomputed BLAKE2b-512 digest and the expected key id.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? VerifyPrehashed(byte[] blake2b512, string sigFileBase64,
        byte[] publicKey, byte[] expectedKeyId, out string reason)
    {
        reason = "";
        if (publicKey.Length != PublicKeyLength) { reason = "bad public key"; return null; }
        string[] lines;
        try
        {
            // Trimming a trailing '\r' from each line lets CRLF signature files parse the same as
            // LF ones.
            lines = Encoding.UTF8.GetString(Convert.FromBase64String(sigFileBase64.Trim()))
                .Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }
        catch (FormatException) { reason = "signature is not base64"; return null; }
        // A file written by Sign ends in a newline and splits into five entries, the last one
        // empty; only the first four are read.
        if (lines.Length < 4 || !lines[0].StartsWith("untrusted comment:", StringComparison.Ordinal)
            || !lines[2].StartsWith("trusted comment: ", StringComparison.Ordinal))
        { reason = "not a minisign signature"; return null; }
        byte[] keyAndSignature, signature;
        try
        {
            keyAndSignature = Convert.FromBase64String(lines[1].Trim());
            signature = Convert.FromBase64String(lines[3].Trim());
        }
        catch (FormatException) { reason = "signature lines are not base64"; return null; }
        // Line two holds 2 algorithm bytes, an 8-byte key id and a 64-byte signature, 74 bytes in
        // all.
        if (keyAndSignature.Length != 2 + 8 + SignatureLength || signature.Length != SignatureLength)
        { reason = "signature has wrong length"; return null; }
        if (!keyAndSignature.AsSpan(0, 2).SequenceEqual(Prehashed))
        { reason = "only prehashed (ED) signatures are accepted"; return null; }
        // Checked before any Ed25519 work, so a signature from another key gets its own reason
        // instead of a plain mismatch.
        if (!keyAndSignature.AsSpan(2, 8).SequenceEqual(expectedKeyId))
        { reason = "signed with another key (key id mismatch)"; return null; }

        byte[] fileSignature = keyAndSignature[10..];
        // Everything after the prefix is kept untrimmed, because it must match byte for byte the
        // comment that was signed.
        string trustedComment = lines[2]["trusted comment: ".Length..];
        if (!Ed25519Verify(blake2b512, fileSignature, publicKey))
        { reason = "file signature mismatch"; return null; }
        // The global signature covers the 64-byte file signature followed by the exact UTF-8 bytes
        // of the comment text, so the comment is authenticated together with the file.
        if (!Ed25519Verify(fileSignature.Concat(Encoding.UTF8.GetBytes(trustedComment)).ToArray(), signature, publicKey))
        { reason = "trusted comment signature mismatch"; return null; }
        return TrustedFields(trustedComment);
    }

    /// <summary>
    /// The trusted comment's tab-separated <c>key:value</c> fields, as written by <see cref="TrustedComment"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> TrustedFields(string trustedComment)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in trustedComment.Split('\t'))
        {
            int colon = part.IndexOf(':');
            // Splitting at the first colon lets values contain colons: "file:a:b" gives key "file"
            // and value "a:b". Parts with no colon or an empty key are skipped, and a repeated key
            // keeps its last value.
            if (colon > 0) fields[part[..colon]] = part[(colon + 1)..];
        }
        return fields;
    }

    public static byte[] Ed25519Sign(byte[] message, byte[] privateSeed)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Ed25519Verify(byte[] message, byte[] signature, byte[] publicKey)
    {
        // Wrong-length inputs return false before any key is parsed.
        if (signature.Length != SignatureLength || publicKey.Length != PublicKeyLength) return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    public static byte[] Blake2b512(string filePath)
    {
        var digest = new Blake2bDigest(512);
        // FileShare.Read lets other readers open the file but keeps writers out while it is
        // hashed.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buffer)) > 0) digest.BlockUpdate(buffer, 0, read);
        var result = new byte[64];
        digest.DoFinal(result, 0);
        return result;
    }
}
