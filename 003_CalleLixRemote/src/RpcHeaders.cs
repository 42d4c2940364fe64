namespace CalleLix.Remote;

/// <summary>
/// RPC çağrılarında kullanılan başlık adları.
/// </summary>
public static class RpcHeaders
{
    /// <summary>Terminal kimliği.</summary>
    public const string TerminalKey = "X-Quadano-Terminal";

    /// <summary>Oturum token'ı.</summary>
    public const string Session = "X-Quadano-Session";
}
