/*
 * Supplies the localized title and body of the upgrade prompt for each Pro feature; map location
 * gets its own wording about used-up free opens.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Licensing;

public static class ProFeatures
{
    /// <summary>
    /// A feature without its own case gets its enum name as the title.
    /// </summary>
    public static string Title(ProFeature f) => f switch
    {
        ProFeature.Crop => Loc.L("裁剪是 Pro 功能"),
        ProFeature.Adjust => Loc.L("旋转、翻转和调整是 Pro 功能"),
        ProFeature.Markup => Loc.L("标注是 Pro 功能"),
        ProFeature.Watermark => Loc.L("添加水印是 Pro 功能"),
        ProFeature.Batch => Loc.L("批量处理是 Pro 功能"),
        ProFeature.VideoEdit => Loc.L("视频旋转和修剪是 Pro 功能"),
        ProFeature.FrameCapture => Loc.L("视频截帧是 Pro 功能"),
        ProFeature.Albums => Loc.L("建立多个相册是 Pro 功能"),
        ProFeature.MapLocation => Loc.L("免费地图体验次数已用完"),
        _ => f.ToString(),
    };

    /// <summary>
    /// Only albums and map location have their own text; every other feature shares the general
    /// upgrade message.
    /// </summary>
    public static string Message(ProFeature f) => f switch
    {
        ProFeature.Albums => Loc.L("免费版可以建 1 个相册，往里添加、移除、浏览照片都不限。升级 Pro 后可以建任意多个相册，并使用裁剪、旋转调整、标注、加水印、批量处理和视频编辑。一次购买，以后所有版本免费更新。"),
        ProFeature.MapLocation => Loc.L("免费版可成功打开地图 15 次。升级 Pro 后不限次数；照片经纬度始终免费查看和复制。"),
        _ => Loc.L("免费版可以看图、播放视频和管理文件。升级 Pro 后可以裁剪、旋转调整、标注、加水印、批量处理（改格式、改尺寸、压缩）和编辑视频。一次购买，以后所有版本免费更新。"),
    };
}
