namespace Cyvobex.Core.Licensing;

/// <summary>Where the Pro trial stands (see <see cref="ProTrial.Phase"/>).</summary>
public enum ProTrialPhase
{
    NotStarted,
    Active,
    Expired,
}
