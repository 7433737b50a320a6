/*
 * Maps each markup tool to a localized display title and exposes every tool value, sorted by
 * underlying enum value.
 */
using System;
using System.Collections.Generic;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Editing;

public static class MarkupTools
{
    /// <summary>
    /// Any value not named here, including Text, falls through to the last label.
    /// </summary>
    public static string Title(MarkupTool t) => t switch
    {
        MarkupTool.Arrow => Loc.L("箭头"),
        MarkupTool.Rectangle => Loc.L("矩形"),
        MarkupTool.Ellipse => Loc.L("椭圆"),
        MarkupTool.Freehand => Loc.L("画笔"),
        _ => Loc.L("文字"),
    };
    public static IReadOnlyList<MarkupTool> All { get; } = Enum.GetValues<MarkupTool>();
}
