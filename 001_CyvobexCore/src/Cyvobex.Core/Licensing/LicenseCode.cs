/*
 * Parses, checks and issues offline license codes. Input runs through Normalize, which strips
 * formatting and confusable letters and yields the canonical text, then through Base32Decode,
 * which must give exactly 74 bytes. The first 10 bytes are the payload; the rest is an Ed25519
 * signature over a fixed prefix plus the payload, checked against the public key chosen by the
 * payload's key ID. Sign goes the other way through Payload, SignedMessage and Encode, so both
 * directions share one byte layout and one signed message. A failure is reported as the
 * LicenseCodeError of the first stage that rejected the input.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Globalization;
using System.Text;

namespace Cyvobex.Core.Licensing;

/// <summary>
/// Cyvobex 的离线授权码。Pro 授权是一枚用私钥签好的小信封：买家付款后拿到
/// CYVOBEX 开头的一串字符，本程序用内置的公钥验签。
///
/// 码面（CYVOBEX- 之后 119 个字符，Base32 Crockford）：
///
///   10 字节载荷   1   格式版本
///                 1   Ed25519 钥匙 ID，签名者用哪一编的公钥
///                 2   批次（大端）
///                 4   序列号（大端）
///                 2   签发日期，从 2026-01-01 起算的天数（大端）
///   64 字节签名   Ed25519("cyvobex-license-v1:" ‖ 载荷)
/// </summary>
public sealed record LicenseCode(
    byte KeyId,
    ushort Batch,
    uint Serial,
    ushort IssuedDay,
    string Canonical)
{
    public const string Prefix = "CYVOBEX";
    public const byte FormatVersion = 1;
    public const int PayloadLength = 10;
    public const int SignatureLength = 64;
    /// <summary>
    /// 119 characters carry 74 bytes: 592 bits need 118.4 five-bit characters, so the last
    /// character holds 2 data bits plus 3 zero bits.
    /// </summary>
    public const int BodyLength = 119;

    // Crockford 字母表：去掉了易与 0/1 混淆的 I L O U。分组字符 `-` 不在其中，
    // 输入时手敲的分隔符与排版空白一律先剥掉再解。
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>内置的在售公钥。</summary>
    public static readonly IReadOnlyDictionary<byte, string> ProductionPublicKeys =
        new Dictionary<byte, string>
        {
            [1] = "mlhT3o6K/GmYuiWu6fHp5ddO0lTdC0dQPcNrR3wjshs=",
        };

    /// <summary>本枚码的序列号按 6 位十进制显示，短号左补零；长号原样不截。</summary>
    public string SerialText => Serial.ToString("D6", CultureInfo.InvariantCulture);

    /// <summary>签发日，从 2026-01-01 起算的天数换回日期。</summary>
    public DateOnly IssuedDate => new DateOnly(2026, 1, 1).AddDays(IssuedDay);

    /// <summary>
    /// Checks against the built-in keys only and throws LicenseCodeException carrying the error;
    /// TryParse takes other keys and reports failure without throwing.
    /// </summary>
    public static LicenseCode Parse(string raw) =>
        TryParse(raw, ProductionPublicKeys, out var code, out var error)
            ? code!
            : throw new LicenseCodeException(error);

    public static bool TryParse(
        string raw,
        IReadOnlyDictionary<byte, string> publicKeys,
        out LicenseCode? code,
        out LicenseCodeError error)
    {
        code = null;

        // 规范化已经吃掉了连字符、空白和混淆字符；再按长度和版本字节分类，
        // 让"今天还不认识的格式"归到自己的错误上，而不从签名失败里猜出来。
        var normalized = Normalize(raw);
        if (normalized == null)
        {
            error = LicenseCodeError.Malformed;
            return false;
        }

        // Normalize returns only text shaped as prefix, hyphen and 119 characters, so skipping
        // eight characters leaves exactly the Base32 body.
        var body = normalized[(Prefix.Length + 1)..];  // 剥掉 "CYVOBEX-"
        var bytes = Base32Decode(body);
        if (bytes == null || bytes.Length != PayloadLength + SignatureLength)
        {
            error = LicenseCodeError.Malformed;
            return false;
        }

        var payload = bytes[..PayloadLength];
        var signature = bytes[PayloadLength..];

        error = LicenseCodeError.Unsupported;
        // The version is checked before the key lookup and the signature, so a newer format
        // reports Unsupported rather than BadSignature.
        if (payload[0] != FormatVersion)
        {
            return false;
        }

        var keyId = payload[1];
        error = LicenseCodeError.Unsupported;
        // An unknown key ID and a key text that is not 32 bytes of valid Base64 both count as
        // Unsupported, because the code may be signed by a key this build does not carry.
        if (!publicKeys.TryGetValue(keyId, out var keyText) || DecodeKey(keyText) is not { } key)
        {
            return false;
        }

        error = LicenseCodeError.BadSignature;
        // The signature covers the prefixed message, not the bare payload, so the message is
        // rebuilt with SignedMessage exactly as Sign built it.
        if (!Verify(SignedMessage(payload), signature, key))
        {
            return false;
        }

        // Fields are read big-endian to match Payload: bytes 0x01 0x02 at positions 2 and 3 give
        // batch 258. Canonical keeps the normalized text, so one code typed with different spacing
        // or case compares equal.
        code = new LicenseCode(
            KeyId: keyId,
            Batch: (ushort)((payload[2] << 8) | payload[3]),
            Serial: (uint)((payload[4] << 24) | (payload[5] << 16) | (payload[6] << 8) | payload[7]),
            IssuedDay: (ushort)((payload[8] << 8) | payload[9]),
            Canonical: normalized);
        return true;
    }

    /// <summary>
    /// 把输入规范成标准大写码面；根本不像码时返回 null。
    ///
    /// 容错只覆盖"读错音"和"顺手加了格式"两类：分隔符、空白、零宽字符当作空白
    /// 剥掉（PDF/网页复制常夹这些），易混字符按 Crockford 约定归一：O→0，I/L→1。
    /// U 不归一，直接视为非法字符。
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        var text = new StringBuilder(raw.Length);
        // FormKC folds full-width and other compatibility forms to plain characters before
        // uppercasing, so a pasted full-width code reads like an ASCII one.
        foreach (var rune in raw.Normalize(NormalizationForm.FormKC).ToUpperInvariant().EnumerateRunes())
        {
            if (!Rune.IsWhiteSpace(rune) && !IsRemovable(rune.Value))
            {
                text.Append(rune.ToString());
            }
        }

        var del = text.ToString();
        // The prefix is matched before the O/I/L mapping, so the O inside the prefix is never
        // turned into a zero.
        if (!del.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var body = new StringBuilder(BodyLength);
        foreach (var ch in del.AsSpan(Prefix.Length))
        {
            var mapped = ch switch { 'O' => '0', 'I' or 'L' => '1', _ => ch };
            if (Alphabet.IndexOf(mapped) < 0)
            {
                return null;
            }

            body.Append(mapped);
        }

        // Any body length other than 119 is rejected here, so a truncated paste fails as Malformed
        // before any decoding.
        return body.Length == BodyLength ? $"{Prefix}-{body}" : null;
    }

    /// <summary>
    /// 除空白之外还要剥掉的字符：分隔符、零宽字符、破折号和字节序标记。
    /// </summary>
    private static bool IsRemovable(int c) => c is '-' or '_'
        or '\u200B' or '\u200C' or '\u200D'      // 零宽空格等零宽字符
        or '\u2013' or '\u2014'                  // 短破折号与长破折号，PDF 复制常把 - 换成它们
        or '\u2060'                              // 词语连接符
        or '\uFEFF';                             // 字节序标记

    /// <summary>序列化载荷：版本 ‖ 钥匙 ID ‖ 批次（大端）‖ 序列（大端）‖ 签发日（大端）。</summary>
    public static byte[] Payload(byte keyId, ushort batch, uint serial, ushort issuedDay) =>
    [
        FormatVersion,
        keyId,
        (byte)(batch >> 8),
        (byte)batch,
        (byte)(serial >> 24),
        (byte)(serial >> 16),
        (byte)(serial >> 8),
        (byte)serial,
        (byte)(issuedDay >> 8),
        (byte)issuedDay,
    ];

    /// <summary>载荷前面垫固定字符串，让 Ed25519 的签名消息只承载授权这一件事。</summary>
    public static byte[] SignedMessage(byte[] payload) =>
        [.. Encoding.UTF8.GetBytes("cyvobex-license-v1:"), .. payload];

    public static string Encode(byte[] payload, byte[] signature) =>
        Prefix + "-" + Base32Encode([.. payload, .. signature]);

    /// <summary>用私钥种子签发一枚码。</summary>
    public static string Sign(byte keyId, ushort batch, uint serial, ushort issuedDay, byte[] privateSeed)
    {
        // The seed is read as a 32-byte Ed25519 private key from offset 0; the resulting code
        // verifies only where its public key is listed under the same key ID.
        var payload = Payload(keyId, batch, serial, issuedDay);
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        var message = SignedMessage(payload);
        signer.BlockUpdate(message, 0, message.Length);
        return Encode(payload, signer.GenerateSignature());
    }

    public static string PublicKeyBase64(byte[] privateSeed) =>
        Convert.ToBase64String(new Ed25519PrivateKeyParameters(privateSeed, 0).GeneratePublicKey().GetEncoded());

    /// <summary>公钥交付方式是 Base64。任何非法内容一律视作没有这一编。</summary>
    private static byte[]? DecodeKey(string text)
    {
        try
        {
            var bytes = Convert.FromBase64String(text);
            // Ed25519 public keys are 32 bytes, so any other length is treated as a missing key.
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static bool Verify(byte[] message, byte[] signature, byte[] publicKey)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    public static string Base32Encode(ReadOnlySpan<byte> data)
    {
        var text = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                text.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }

            // Masking keeps only the leftover bits, at most 4, so the buffer never holds more than
            // 12 bits after the next byte.
            buffer &= (1 << bits) - 1;
        }

        // A final partial group is left-aligned and zero-filled: 74 bytes leave 2 bits, which are
        // shifted up by 3.
        if (bits > 0)
        {
            text.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        }

        return text.ToString();
    }

    /// <summary>解码；末尾多出的未用比特必须恰好为 0，否则视为非法。</summary>
    public static byte[]? Base32Decode(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;
        foreach (var ch in text)
        {
            var value = Alphabet.IndexOf(ch);
            if (value < 0)
            {
                return null;
            }

            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)((buffer >> bits) & 0xFF));
            }

            buffer &= (1 << bits) - 1;
        }

        // Leftover bits must be zero, so each byte array has only one accepted text; for 74 bytes
        // these are the 3 padding bits of the last character.
        return buffer == 0 ? [.. bytes] : null;
    }
}

public sealed class LicenseCodeException(LicenseCodeError error) : Exception(error.ToString())
{
    public LicenseCodeError Error { get; } = error;
}
