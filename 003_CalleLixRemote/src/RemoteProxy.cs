using System.Reflection;
using System.Text.Json;
using CalleLix.Application;

namespace CalleLix.Remote;

/// <summary>
/// <typeparamref name="T"/> arayüzünün çağrılarını RpcRequest olarak merkeze gönderen proxy.
/// </summary>
public class RemoteProxy<T> : DispatchProxy where T : class
{
    private RemoteClient _client = null!;

    /// <summary>RemoteServices.CreateProxy bunu yansıma ile çağırır; dönen nesne T'yi uygular.</summary>
    public static object Create(RemoteClient client)
    {
        T proxy = Create<T, RemoteProxy<T>>();
        ((RemoteProxy<T>)(object)proxy)._client = client;
        return proxy;
    }

    private static readonly MethodInfo TypedMethod =
        typeof(RemoteProxy<T>).GetMethod(nameof(Typed), BindingFlags.NonPublic | BindingFlags.Static)!;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        ParameterInfo[] ps = method!.GetParameters();
        // The same type strings the dispatcher compares against.
        var request = new RpcRequest(typeof(T).Name, method.Name,
            ps.Select(p => p.ParameterType.FullName ?? p.ParameterType.Name).ToArray(),
            // SessionUser slots are filled from the token on the server; null is sent there.
            ps.Select((p, i) => JsonSerializer.SerializeToElement(
                p.ParameterType == typeof(SessionUser) ? null : args![i], p.ParameterType, RpcJson.Options)).ToArray());

        // The staff member the call names, as the dispatcher checks them: a SessionUser, a userId
        // or a checkout's UserId. The call goes under their session.
        Guid? userId = args!.Select((a, i) => a switch
        {
            SessionUser u => u.Id,
            CheckoutRequest c => c.UserId,
            Guid g when ps[i].Name == "userId" => g,
            _ => (Guid?)null,
        }).FirstOrDefault(g => g is not null);

        Type? resultType = RemoteClient.ResultType(method.ReturnType);
        Task<object?> call = _client.CallAsync(request, resultType, userId);
        if (method.ReturnType == typeof(Task)) return call;
        if (typeof(Task).IsAssignableFrom(method.ReturnType))
            return TypedMethod.MakeGenericMethod(resultType!).Invoke(null, [call]);
        // Synchronous members (IBackupService.BackupDir) wait for the reply.
        return call.GetAwaiter().GetResult();
    }

    private static async Task<TResult> Typed<TResult>(Task<object?> call) => (TResult)(await call.ConfigureAwait(false))!;
}
