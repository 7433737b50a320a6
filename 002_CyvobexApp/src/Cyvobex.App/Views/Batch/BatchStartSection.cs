namespace Cyvobex.App.Views.Batch;

/// <summary>The section the batch window scrolls to and focuses when it opens or receives paths.</summary>
public enum BatchStartSection
{
    None,
    Format,
    Resize,
}
