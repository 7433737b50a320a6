/*
 * Each sidebar node is mapped to an icon kind, and each kind to a glyph string and a gradient
 * brush, so every row draws a coloured icon. ChipOf settles the kind first, then GlyphOf and
 * FillOf look up the visuals from it. The Glyph and Fill converters chain these lookups so a row
 * template can bind straight to the node.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Cyvobex.App.Sidebar;

/// <summary>左栏的图标底座：给每项图标渲染用的字模与渐变底色。</summary>
public static class SidebarChips
{
    /// <summary>
    /// A chip set on the node always wins. Otherwise only Custom nodes become Album, and every
    /// other kind falls back to Folder.
    /// </summary>
    public static SidebarChip ChipOf(SidebarNode node) => node.Chip ?? (node.Kind == SidebarNodeKind.Custom ? SidebarChip.Album : SidebarChip.Folder);

    /// <summary>图标字体私用区里的字模。</summary>
    public static string GlyphOf(SidebarChip chip) => (chip switch
    {
        SidebarChip.Home => '\uE80F',
        SidebarChip.Desktop => '\uE7F4',
        SidebarChip.Downloads => '\uE896',
        SidebarChip.Documents => '\uE8A5',
        SidebarChip.Pictures => '\uEB9F',
        SidebarChip.Videos => '\uE714',
        SidebarChip.Drive => '\uEDA2',
        SidebarChip.NetworkDrive => '\uE8CE',
        SidebarChip.RemovableDrive => '\uE88E',
        SidebarChip.CdDrive => '\uE958',
        SidebarChip.Cloud => '\uE753',
        SidebarChip.Album => '\uE8B9',
        SidebarChip.Add => '\uE710',
        _ => '\uE8B7',
    }).ToString();

    /// <summary>
    /// The angle of 90 makes the gradient run from the top colour down to the bottom colour.
    /// Freezing makes the brush read-only, so one static instance can be shared by every row.
    /// </summary>
    private static Brush Gradient(string top, string bottom)
    {
        // A malformed colour string throws here, which would fail the Fills initializer.
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top)!, (Color)ColorConverter.ConvertFromString(bottom)!, 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>各类图标的上下渐变底色。</summary>
    private static readonly Dictionary<SidebarChip, Brush> Fills = new()
    {
        [SidebarChip.Home] = Gradient("#7FB2FF", "#4C82F0"),
        [SidebarChip.Desktop] = Gradient("#6FE0E0", "#22B8C8"),
        [SidebarChip.Downloads] = Gradient("#8BE38B", "#3DB85A"),
        [SidebarChip.Documents] = Gradient("#B9A6FF", "#7A5CF0"),
        [SidebarChip.Pictures] = Gradient("#FFB36B", "#FF7A2F"),
        [SidebarChip.Videos] = Gradient("#FF9AC6", "#F0559A"),
        [SidebarChip.Drive] = Gradient("#C3C1CF", "#8E8BA0"),
        [SidebarChip.NetworkDrive] = Gradient("#C3C1CF", "#8E8BA0"),
        [SidebarChip.RemovableDrive] = Gradient("#C3C1CF", "#8E8BA0"),
        [SidebarChip.CdDrive] = Gradient("#C3C1CF", "#8E8BA0"),
        [SidebarChip.Cloud] = Gradient("#9AD0FF", "#3D9BE9"),
        [SidebarChip.Album] = Gradient("#F2A8FF", "#C25CE0"),
        [SidebarChip.Add] = Gradient("#D9D6E6", "#A9A5BC"),
        [SidebarChip.Folder] = Gradient("#FFD978", "#F5A623"),
    };

    /// <summary>按图标类别取渐变底色 brush。</summary>
    public static Brush FillOf(SidebarChip chip) => Fills[chip];

    /// <summary>节点绑定 converter：row 模板里做 <c>{Binding Converter={x:Static SidebarChips.Glyph}}</c>。</summary>
    public static readonly IValueConverter Glyph = new NodeConverter(n => GlyphOf(ChipOf(n)));

    /// <summary>
    /// Works the same way as Glyph but returns the chip's brush. FillOf indexes the dictionary
    /// directly, so a chip kind with no entry in Fills throws KeyNotFoundException.
    /// </summary>
    public static readonly IValueConverter Fill = new NodeConverter(n => FillOf(ChipOf(n)));

    /// <summary>
    /// Both converters share this class and differ only in the map delegate.
    /// </summary>
    private sealed class NodeConverter(Func<SidebarNode, object?> map) : IValueConverter
    {
        /// <summary>
        /// Any value that is not a SidebarNode, including null, yields null rather than an
        /// exception.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is SidebarNode n ? map(n) : null;

        /// <summary>
        /// Binding is one-way only, so converting back is rejected.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
