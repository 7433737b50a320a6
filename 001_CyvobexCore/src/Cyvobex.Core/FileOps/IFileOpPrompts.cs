namespace Cyvobex.Core.FileOps;

/// <summary>The questions <see cref="FileOperationService"/> asks the user; the app answers them on its UI thread.</summary>
public interface IFileOpPrompts
{
    /// <summary>Asks before the paths go to the recycle bin; false cancels.</summary>
    Task<bool> ConfirmRecycleAsync(RecycleConfirmRequest request, CancellationToken ct);

    /// <summary>Asks what to do with an item whose name is already taken in the target folder; null cancels the whole batch.</summary>
    Task<ConflictResolution?> ResolveConflictAsync(TransferConflict conflict, CancellationToken ct);

    /// <summary>Asks before moving or copying more items than the confirmation threshold; false cancels.</summary>
    Task<bool> ConfirmManyItemsAsync(int count, bool move, CancellationToken ct);

    /// <summary>Asks how to take originals off a drive without a recycle bin when moving; null cancels.</summary>
    Task<NoRecycleMoveMode?> ChooseNoRecycleMoveModeAsync(IReadOnlyList<string> sources, CancellationToken ct);
}
