namespace Cyvobex.Core.Update;

/// <summary>What an update check found (<see cref="UpdateCheckResult.Kind"/>).</summary>
public enum UpdateCheckKind
{
    UpToDate,
    /// <summary>The feed offers a newer version (<see cref="UpdateCheckResult.Feed"/>).</summary>
    Available,
    /// <summary>The check could not tell: configuration, network, or a feed it cannot read.</summary>
    Problem,
}
