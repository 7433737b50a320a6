namespace Cyvobex.Core.Licensing;

/// <summary>Why a licence code was refused by <see cref="LicenseCode.TryParse"/>.</summary>
public enum LicenseCodeError
{
    Malformed,
    /// <summary>A format version or key this build does not know.</summary>
    Unsupported,
    /// <summary>
    /// Unlike ActivationError, this enum has no Revoked member.
    /// </summary>
    BadSignature,
}
