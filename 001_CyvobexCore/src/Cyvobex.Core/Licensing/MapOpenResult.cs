namespace Cyvobex.Core.Licensing;

/// <summary>The outcome of <see cref="MapOpenTrial.Open"/>.</summary>
public enum MapOpenResult
{
    /// <summary>
    /// The map opened; unlike Failed, this outcome may have used a free open.
    /// </summary>
    Opened,
    /// <summary>The free opens are used up: nothing was opened.</summary>
    RequiresPro,
    /// <summary>The map could not be opened; no free open was counted.</summary>
    Failed,
}
