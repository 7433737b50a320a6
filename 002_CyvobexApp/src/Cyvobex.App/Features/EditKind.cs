namespace Cyvobex.App.Features;

/// <summary>The viewer edits: each has its own mode, Pro feature and save flow (see <see cref="EditKinds"/>).</summary>
public enum EditKind
{
    Crop,
    Adjust,
    Markup,
}
