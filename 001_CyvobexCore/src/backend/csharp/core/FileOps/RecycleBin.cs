namespace Cyvobex.Core.FileOps;

/// <summary>一个卷上的回收站状态。</summary>
/// <param name="VolumeRoot">卷根，如 <c>D:\</c>；项目在哪一卷，自己的回收站就在哪一卷。</param>
/// <param name="Availability">这个卷上能不能进回收站。</param>
/// <param name="MaxCapacityBytes">卷上回收站的容量上限（字节）；读不到是 <see langword="null"/>。</param>
public sealed record RecycleBinVolumeInfo(string VolumeRoot, RecycleBinAvailability Availability, long? MaxCapacityBytes)
{
    /// <summary>这个卷上能不能进回收站。</summary>
    public bool CanRecycle => Availability == RecycleBinAvailability.Available;
}
