/*
 * Maps each activation error to a localized message for the user; a value without its own case
 * falls back to the enum's name.
 */
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Licensing;

/// <summary>码面校验结果的用户提示。</summary>
public static class ActivationErrors
{
    public static string Describe(ActivationError e) => e switch
    {
        ActivationError.Malformed => Loc.L("激活码格式不对，请完整复制以 CYVOBEX 开头的整段内容。"),
        ActivationError.Unsupported => Loc.L("这个激活码需要更新版本的 Cyvobex，请先升级。"),
        ActivationError.BadSignature => Loc.L("激活码无效，请检查是否复制完整、有没有被改动。"),
        ActivationError.Revoked => Loc.L("这个激活码已被停用。如果是你本人购买的，请凭订单号联系我们补发。"),
        _ => e.ToString(),
    };
}
