namespace CalneRel.Services.Connector;

/// <summary>
/// 与 UI 层共用固定 connector.auth_token 专用秘密空间的唯一读取端口。
/// </summary>
public interface IConnectorHttpAuthTokenProvider
{
    /// <summary>
    /// Null means no token is configured, so HTTP intake must refuse requests.
    /// </summary>
    Task<string?> GetConfiguredTokenAsync(CancellationToken ct = default);
}
