/*
 * Turns a state's LastReason into a Chinese message limited to licensing, matching reasons
 * case-insensitively after lower-casing; a null reason gets the default message. A recovery reason
 * is unwrapped, and its inner reason is described recursively.
 */
namespace DouyinInteraction.Core.Licensing;

/// <summary>授权失败只描述授权域,不得暗示抖音小号登录状态。</summary>
public static class LicenseFailureMessages
{
    public static string Describe(LicenseState state)
    {
        var reason = (state.LastReason ?? string.Empty).ToLowerInvariant();
        if (reason.StartsWith("license_recovery_", StringComparison.Ordinal))
        {
            if (reason == "license_recovery_failed")
                return "发现旧授权缓存，但恢复校验或保存未完成；原缓存保留，程序会自动重试。";
            return "发现旧授权缓存，恢复校验暂未通过："
                + Describe(state with { LastReason = reason[17..] });
        }

        return reason switch
        {
            "license_file_missing" => "未找到本机授权缓存。如原来已激活，请联系技术支持核查原授权记录，不要重复购买。",
            "license_cache_decrypt_failed" => "本机授权缓存无法解密。请保留原授权文件，联系技术支持核查。",
            "license_cache_invalid" => "本机授权缓存内容无法识别。请保留原授权文件，联系技术支持核查。",
            "license_file_unreadable" => "本机授权文件无法读取，请检查文件权限或安全软件拦截情况。",
            "license_cache_read_failed" => "读取本机授权缓存时发生异常。请保留原授权文件，联系技术支持核查。",
            "missing_token" => "未读取到有效的本机授权凭证。如原来已激活，请联系技术支持核查。",
            "expired" => "软件授权已到期。",
            "disabled" => "软件授权已被禁用，请联系技术支持核查。",
            "device_mismatch" => "授权设备校验不一致，请联系技术支持核查原设备授权。",
            "session_active" => "此授权已有其他窗口在线。",
            "token_not_found" => "服务端未找到当前授权凭证，请联系技术支持核查。",
            "network_error" or "http_error" => "连接授权服务器失败，软件授权暂未通过。",
            "signature_invalid" => "授权响应签名校验失败，请联系技术支持核查。",
            _ => "软件本机授权未通过。如原来已激活，请联系技术支持核查；这不代表抖音小号未登录。",
        };
    }
}
