using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleLix.Remote;

/// <summary>
/// Tek RPC çağrısı: Service arayüz adı, Method yöntem adı, ParameterTypes parametre türlerinin
/// tam adları (aşırı yüklemeyi ayırır), Args her parametre için bir JSON değeri.
/// </summary>
public sealed record RpcRequest(string Service, string Method, string[] ParameterTypes, JsonElement[] Args);

/// <summary>
/// RPC yanıtı. Ok=false ise Error kullanıcıya gösterilecek mesaj, ErrorType sunucudaki istisna
/// türünün adıdır. Token yalnızca giriş çağrılarında gelir.
/// </summary>
public sealed record RpcResponse(bool Ok, JsonElement? Result, string? Error, string? ErrorType, string? Token);

/// <summary>GET /api/ping yanıtı.</summary>
public sealed record PingResponse(string Server, string Version, DateTime ServerTimeUtc);

/// <summary>POST /api/pair isteği: merkezdeki eşleştirme kodu ve bu kasanın cihaz kimliği.</summary>
public sealed record PairRequest(string Code, string DeviceId, string? MachineName);

/// <summary>POST /api/pair yanıtı; başarıda terminal anahtarı yalnızca bu kez gönderilir.</summary>
public sealed record PairResponse(bool Ok, string? Error, string? TerminalKey = null,
    string? TerminalName = null, Guid? TerminalId = null);

/// <summary>Kasa ile merkezin ortak JSON ayarları.</summary>
public static class RpcJson
{
    /// <summary>
    /// Both ends use this one instance. IncludeFields makes value tuples (Item1..) serialize;
    /// the set converter lets IReadOnlySet&lt;T&gt; (SessionUser.Granted) be read back.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        Converters = { new ReadOnlySetConverterFactory() },
    };
}

/// <summary>IReadOnlySet&lt;T&gt; değerlerini JSON dizisi olarak yazar ve HashSet&lt;T&gt; olarak okur.</summary>
internal sealed class ReadOnlySetConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type t)
        => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IReadOnlySet<>);

    public override JsonConverter CreateConverter(Type t, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(
            typeof(ReadOnlySetConverter<>).MakeGenericType(t.GetGenericArguments()[0]))!;

    private sealed class ReadOnlySetConverter<T> : JsonConverter<IReadOnlySet<T>>
    {
        public override IReadOnlySet<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => JsonSerializer.Deserialize<HashSet<T>>(ref reader, options);

        public override void Write(Utf8JsonWriter writer, IReadOnlySet<T> value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value.AsEnumerable(), options);
    }
}
