namespace Cyvobex.Core.Licensing;

public sealed partial class ProTrial
{
    /// <summary>
    /// The store holds a trial record of any kind: a start, a high-water mark or a corrupt
    /// record. Such a store never offers a new trial.
    /// </summary>
    public bool HasAnyRecord =>
        store.ProTrialStartUtc is not null || store.ProTrialHighestObservedUtc is not null || store.ProTrialCorrupt;
}
