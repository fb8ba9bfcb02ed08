using System;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// License 客户端配置：服务器地址 + 公钥 PEM。
/// </summary>
public sealed record LicenseClientOptions(Uri ServerBaseUri, string PublicKeyPem);
