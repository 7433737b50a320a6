using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Update;

/// <summary>App version as three numbers (major.minor.patch), compared numerically.</summary>
public readonly partial record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
	/// <summary>Exactly three dot-separated numbers such as <c>0.84.2</c>; no prefix and no suffix.</summary>
	[GeneratedRegex(@"^([0-9]{1,5})\.([0-9]{1,5})\.([0-9]{1,5})$", RegexOptions.CultureInvariant)]
	private static partial Regex Pattern();

	public static AppVersion? Parse(string? text)
	{
		if (text is null) return null;
		var m = Pattern().Match(text.Trim());

		if (!m.Success) return null;
		
		return new AppVersion(P(1), P(2), P(3));
		int P(int i) => int.Parse(m.Groups[i].Value, NumberStyles.None, CultureInfo.InvariantCulture);
	}

	public int CompareTo(AppVersion other)
	{
		if (Major != other.Major) return Major.CompareTo(other.Major);
		if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
		return Patch.CompareTo(other.Patch);
	}

	public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
	public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
	public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;
	public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;

	public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

/// <summary>Result of probing for more recent app version than what's running.</summary>
/// <remarks>Message and LogDetail intentionally separate: Message is localized UI text, LogDetail is technical detail for the diagnostic file. Mixing them would mean user-facing text carries raw exception stack traces.</remarks>
public sealed record UpdateCheckResult(
	UpdateCheckKind Kind,
	UpdateFeed? Feed,
	LocText Message,
	string? LogDetail = null);
