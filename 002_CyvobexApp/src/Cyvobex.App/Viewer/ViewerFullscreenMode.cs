namespace Cyvobex.App.Viewer;

/// <summary>How much chrome <see cref="ViewerFullscreen"/> leaves around the viewer.</summary>
public enum ViewerFullscreenMode
{
    /// <summary>Only the viewer covers the monitor.</summary>
    Immersive,
    /// <summary>The window covers the monitor with its chrome kept.</summary>
    Standard,
}
