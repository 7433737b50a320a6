namespace Cyvobex.App.Shell;

/// <summary>
/// A feature that registers itself with the app.
/// </summary>
public interface IAppFeature
{
    /// <summary>Registers the feature.</summary>
    void Register();

    /// <summary>
    /// Registration order of the feature.
    /// </summary>
    int Order => 0;
}
