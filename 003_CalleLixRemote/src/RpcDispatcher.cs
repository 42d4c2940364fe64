/*
 * Runs remote calls on the central side. It looks up the requested interface in the allowed map
 * and resolves the method by name and parameter-type names. It then checks the caller's session
 * token, deserializes the JSON arguments while injecting or checking the acting user, invokes the
 * service from the IServiceProvider and serializes its result. Sessions live in an in-memory
 * concurrent map keyed by random tokens: a successful login call creates one, and LogoutAsync
 * removes it. Service exceptions become failed responses. Known domain exceptions pass through by
 * type name, and anything else is replaced by a reference number that LogError receives.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using CalleLix.Application;

namespace CalleLix.Remote;

/// <summary>Merkezde: kimlik doğrulanmış RPC çağrılarını izin verilen servisler üzerinde çalıştırır.</summary>
public sealed class RpcDispatcher(IServiceProvider services, IReadOnlyDictionary<string, Type> allowed)
{
    /// <summary>Beklenmeyen sunucu hatası: iç ayrıntı günlüğe, kullanıcıya yalnızca referans no + genel mesaj.</summary>
    public Action<string, Exception>? LogError { get; set; }

    // ---------- Merkez oturumu (token) ----------
    public static readonly TimeSpan SessionIdle = TimeSpan.FromHours(16);
    /// <summary>
    /// Service.Method keys that can be called without a session. For these, sessionUser may be
    /// null, so any SessionUser parameter receives null and the userId and checkout checks below
    /// are skipped.
    /// </summary>
    private static readonly HashSet<string> Anonymous = new()
    {
        "IAuthService.HasUsersAsync", "IAuthService.LoginAsync", "IAuthService.CreateOwnerAsync",
        "IStaffService.LoginWithPinAsync", "IStaffService.LoginTilesAsync",
        "ISettingsService.GetAsync", "ISettingsService.CountOpenFiscalTransactionsAsync",
        "ITerminalService.EnsureAsync",
        "ICatalogService.GetCategoriesAsync", "ICatalogService.GetProductsAsync",
        "ICatalogService.FindByBarcodeAsync", "ICatalogService.FindByPluAsync",
    };
    /// <summary>
    /// Only these calls issue a token, and only when they return a SessionUser.
    /// </summary>
    private static readonly HashSet<string> Logins = new()
    {
        "IAuthService.LoginAsync", "IAuthService.CreateOwnerAsync", "IStaffService.LoginWithPinAsync",
    };
    /// <summary>
    /// Calls allowed to pass a userId other than the session user's. CheckoutRequest ownership is
    /// still enforced for them.
    /// </summary>
    private static readonly HashSet<string> OtherUserAllowed = new()
    {
        "IHeldCartService.HoldAsync",
    };

    /// <summary>
    /// Maps each token to its session. Entries leave only on logout or when SessionOf finds them
    /// idle.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private sealed record Session(SessionUser User, DateTime LastSeenUtc);

    public async Task<RpcResponse> DispatchAsync(RpcRequest req, string? sessionToken)
    {
        string key = req.Service + "." + req.Method;
        try
        {
            if (!allowed.TryGetValue(req.Service, out Type? iface))
                return Fail($"Bu işlem merkezde çalıştırılamaz: {req.Service}");

            // An exact match comes first: the parameter type full names must equal
            // req.ParameterTypes in order, which separates overloads. GetMethods on an interface
            // omits the methods of its base interfaces, so the fallback searches those by name
            // only and takes the first overload found.
            MethodInfo? method = iface.GetMethods().FirstOrDefault(m =>
                m.Name == req.Method &&
                m.GetParameters().Select(p => p.ParameterType.FullName ?? p.ParameterType.Name)
                    .SequenceEqual(req.ParameterTypes))
                ?? iface.GetInterfaces().SelectMany(i => i.GetMethods()).FirstOrDefault(m => m.Name == req.Method);
            if (method is null)
                return Fail("Bilinmeyen işlem: " + key);

            // Looking up the session also refreshes its idle time, even if the call fails later.
            SessionUser? sessionUser = SessionOf(sessionToken);
            if (sessionUser is null && !Anonymous.Contains(key))
                return Fail("Merkezde oturum yok veya süresi doldu. Yeniden giriş yapın.", "PosException");

            ParameterInfo[] parameters = method.GetParameters();
            // Args needs one slot per parameter, including SessionUser parameters whose sent value
            // is ignored.
            if (req.Args.Length != parameters.Length)
                return Fail("Geçersiz istek.");

            object?[] converted = new object?[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                // The acting user always comes from the token, never from the client's JSON.
                if (p.ParameterType == typeof(SessionUser))
                {
                    converted[i] = sessionUser;
                    continue;
                }
                converted[i] = req.Args[i].ValueKind == JsonValueKind.Null ? null : JsonSerializer.Deserialize(req.Args[i], p.ParameterType, RpcJson.Options);
                // A null Guid? userId defaults to the session user, so such a call runs as the
                // logged-in staff member.
                if (sessionUser is not null && p.Name == "userId" && converted[i] == null && p.ParameterType == typeof(Guid?))
                    converted[i] = sessionUser.Id;
                // A boxed Guid? also matches Guid here. An explicit id of either type must
                // therefore equal the session user's, unless the key is in OtherUserAllowed.
                if (sessionUser is not null && p.Name == "userId" && converted[i] is Guid gid
                    && gid != sessionUser.Id
                    && !OtherUserAllowed.Contains(key))
                    return Fail("İşlem yalnızca oturumdaki personel adına yapılabilir.", "PosException");
                // Any CheckoutRequest argument must carry the session user's id, with no exemption
                // list.
                if (sessionUser is not null
                    && converted[i] is CheckoutRequest ckReq
                    && ckReq.UserId != sessionUser.Id)
                    return Fail("Satış yalnızca oturumdaki personel adına yapılabilir.", "PosException");
            }

            object service = services.GetService(iface)
                ?? throw new InvalidOperationException("Servis kayıtlı değil: " + iface.Name);

            // Synchronous throws arrive wrapped in TargetInvocationException and are unwrapped by
            // the first catch.
            object? invoked = method.Invoke(service, converted);
            object? result = null;
            if (invoked is Task task)
            {
                // Exceptions from the awaited task are thrown unwrapped and reach the general
                // catch.
                await task;
                // Result is read by reflection because the task's generic type is only known at
                // runtime.
                if (RemoteClient.ResultType(method.ReturnType) is not null)
                    result = task.GetType().GetProperty("Result")!.GetValue(task);
            }
            else
            {
                result = invoked;
            }

            string? token = null;
            if (Logins.Contains(key) && result is SessionUser user)
            {
                // 24 random bytes give a 48-character hex token.
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _sessions[token] = new Session(user, DateTime.UtcNow);
            }
            // Logout drops the caller's token only after the service call succeeds; a failing
            // logout keeps the session.
            if (key == "IStaffService.LogoutAsync" && sessionToken is not null)
                _sessions.TryRemove(sessionToken, out _);
            Type? resultType = RemoteClient.ResultType(method.ReturnType);
            // A null result, or a method with no result type, yields an empty payload. The token,
            // if one was issued, travels with the response.
            return new RpcResponse(true, resultType is null || result is null
                ? null
                : JsonSerializer.SerializeToElement(result, resultType, RpcJson.Options), null, null, token);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            return FromException(tie.InnerException);
        }
        catch (Exception ex)
        {
            return FromException(ex);
        }
    }

    /// <summary>
    /// Maps exceptions to failed responses. The three named types keep their message and type name
    /// so the client can react to them.
    /// </summary>
    private RpcResponse FromException(Exception ex)
    {
        switch (ex)
        {
            case OpenShiftsException:
                return Fail(ex.Message, nameof(OpenShiftsException));
            case DuplicateBarcodeException:
                return Fail(ex.Message, nameof(DuplicateBarcodeException));
            case PosException:
                return Fail(ex.Message, nameof(PosException));
            default:
                // 4 random bytes give an 8-character hex reference, shared by the log entry and
                // the user message.
                string refNo = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                // A throwing logger is ignored so that the failure response is still returned.
                try { LogError?.Invoke(refNo, ex); } catch { }
                return Fail("Merkezde beklenmeyen bir hata oluştu (kayıt no " + refNo
                    + "). İşlem tamamlanmadı; merkez günlüğünde bu numarayla ayrıntı var.");
        }
    }

    private static RpcResponse Fail(string message, string? type = null)
        => new(false, null, message, type, null);

    public SessionUser? SessionOf(string? token)
    {
        // Missing, unknown or already removed tokens all yield null, which DispatchAsync treats as
        // anonymous.
        if (token is null || !_sessions.TryGetValue(token, out Session? s))
            return null;
        DateTime now = DateTime.UtcNow;
        // Expiry slides: a session last seen at 10:00 UTC is still valid at 01:59 the next day but
        // is removed at 02:01. Every successful lookup restarts the 16 hours.
        if (now - s.LastSeenUtc > SessionIdle)
        {
            _sessions.TryRemove(token, out _);
            return null;
        }
        // The record is immutable, so a copy carrying the new time replaces the entry.
        _sessions[token] = s with { LastSeenUtc = now };
        return s.User;
    }
}
