namespace Cyvobex.App.Localization;

/// <summary>A value with the label a list shows for it; the label follows the UI language.</summary>
public sealed class Choice<T>(T value, Func<string> label) : LocalizedObservable
{
    public T Value { get; } = value;

    public string Label => label();

    public override string ToString() => Label;
}
