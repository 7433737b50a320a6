namespace Cyvobex.Core.Licensing;

/// <summary>The licence backend's answer about an activated code.</summary>
public enum LicenseCheckResult
{
    /// <summary>The code is valid on this device.</summary>
    Ok,
    /// <summary>
    /// The backend did answer, naming the code revoked; unlike Failed, this is a usable answer.
    /// </summary>
    Revoked,
    /// <summary>The backend does not know the code.</summary>
    Unknown,
    /// <summary>No usable answer: network, HTTP or protocol problem.</summary>
    Failed,
}
