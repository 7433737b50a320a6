namespace Cyvobex.Core.Licensing;

/// <summary>Why an activation failed (<see cref="ActivationErrors.Describe"/> words it).</summary>
public enum ActivationError
{
    Malformed,
    Unsupported,
    BadSignature,
    /// <summary>
    /// ActivationError has this member; LicenseCodeError has no Revoked case.
    /// </summary>
    Revoked,
}
