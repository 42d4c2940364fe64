/*
 * Runs the head-office HTTPS server. It prepares a data directory holding a SQLite database and a
 * certificate, builds a slim ASP.NET Core host, maps the endpoints and starts it. Branch machines
 * enrol with a one-time code and get back a random key, then send that key in a request header to
 * push data and read their inbox. Only SHA-256 hashes of codes and keys are stored, computed by
 * Sha. Panel users log in for a session token that gates the report, stock, licence and admin
 * endpoints. One semaphore and two failure throttles are created once in StartAsync and shared by
 * every request through the handler closures.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalleLix.Application;
using CalleLix.Infrastructure.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CalleLix.Hq;

/// <summary>Genel merkez sunucusu: şube kaydı, senkron ve yönetim panosu uçları.</summary>
public static class HqHost
{
    /// <summary>
    /// Returned unauthenticated by the ping endpoint.
    /// </summary>
    public const string Version = "1.0.0-rc.6";

    /// <summary>
    /// Returns once the host is listening, so the caller holds the running WebApplication and is
    /// responsible for stopping it. The database and certificate are prepared first because the
    /// Kestrel listener needs the certificate at configuration time.
    /// </summary>
    public static async Task<WebApplication> StartAsync(HqOptions o)
    {
        // Does nothing if the directory already exists; it must exist before the database and
        // certificate files are written into it.
        Directory.CreateDirectory(o.DataDir);
        var dbPath = Path.Combine(o.DataDir, "genel-merkez.db");
        HqDbContext.Initialize(dbPath);
        // A certificate supplied in the options takes precedence; otherwise one is loaded from the
        // data directory or created there.
        var cert = o.Certificate ?? LoadOrCreateCertificate(o.DataDir);

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Listens on every interface with HTTPS only; no plain HTTP endpoint is opened.
            k.ListenAnyIP(o.Port, l => l.UseHttps(cert));
            // 32 * 1024 * 1024 = 33,554,432 bytes, the largest request body accepted, which also
            // bounds a single push payload.
            k.Limits.MaxRequestBodySize = 32 * 1024 * 1024;
        });
        // Quiet mode removes every logging provider, including console output.
        if (o.Quiet) builder.Logging.ClearProviders();
        // When the process is not started by the Windows service manager, this call leaves hosting
        // unchanged.
        builder.Host.UseWindowsService(s => s.ServiceName = "CalleLix Genel Merkez");
        // The factory is a singleton and each handler creates and disposes its own context.
        // Default Timeout=30 lets SQLite wait up to 30 seconds on a locked database before
        // failing.
        builder.Services.AddDbContextFactory<HqDbContext>(x =>
            x.UseSqlite($"Data Source={dbPath};Pooling=True;Default Timeout=30"),
            ServiceLifetime.Singleton);
        // A null naming policy keeps PascalCase property names in the anonymous-object responses
        // that are not written with SyncJson.Options.
        builder.Services.ConfigureHttpJsonOptions(j => j.SerializerOptions.PropertyNamingPolicy = null);
        // One session store is shared by login, which opens tokens, and every panel endpoint,
        // which resolves them.
        builder.Services.AddSingleton(new HqSessions());
        builder.Services.AddSingleton(o);

        var app = builder.Build();
        // Şubelerden gelen veriler sırayla işlenir.
        var ingestLock = new SemaphoreSlim(1, 1);

        // Deneme sınırları: kayıt kodu ve giriş denemeleri adres başına sınırlanır.
        var enrollThrottle = new FailureThrottle(10);
        // Login gets twice the enrolment figure. Both throttles live for the life of the host, so
        // their state is lost on restart.
        var loginThrottle  = new FailureThrottle(20);

        // The panel page is read from an embedded resource on first request and cached for later
        // ones.
        app.MapGet("/", () => Results.Content(Panel(), "text/html; charset=utf-8"));
        app.MapGet("/api/hq/ping", () => Results.Json(new { Product = "CalleLix Genel Merkez", Version, ServerTimeUtc = DateTime.UtcNow }));

        // Enrolment turns a one-time code into a branch key. The steps are: validate the request,
        // check the throttle, match the code hash, check conflicts on code and id, check the
        // licence for new or reactivated branches, and then issue the key.
        app.MapPost("/api/hq/enroll", async (HttpContext http, IDbContextFactory<HqDbContext> f) =>
        {
            var req = await http.Request.ReadFromJsonAsync<CalleLix.Application.HqEnrollRequest>(SyncJson.Options);
            // An empty branch id is rejected before the throttle check, so malformed requests do
            // not count as failures.
            if (req is null || req.BranchId == Guid.Empty)
                return Results.Json(new CalleLix.Application.HqEnrollResponse(false, "Geçersiz istek.", null, null), SyncJson.Options);

            // A blocked address gets an ordinary JSON failure rather than an HTTP error status,
            // before any database work is done.
            if (enrollThrottle.IsBlocked(ClientIp(http), DateTime.UtcNow))
                return Results.Json(new CalleLix.Application.HqEnrollResponse(false,
                    "Çok sayıda hatalı deneme yapıldı; bu adres bir süre engellendi. Birkaç dakika sonra yeniden deneyin.", null, null), SyncJson.Options);

            using var db = f.CreateDbContext();
            // The code is trimmed and upper-cased before hashing, so " ab12" and "AB12" produce
            // the same hash. Only hashes of that normalised form can match.
            var hash = Sha(req.Code.Trim().ToUpperInvariant());
            var code = await db.EnrollCodes.FirstOrDefaultAsync(c => c.CodeHash == hash);
            // A missing, already used or expired code counts as one throttle failure for the
            // caller's address.
            if (code is null || code.UsedAt is not null || code.ExpiresAt < DateTime.UtcNow)
            {
                enrollThrottle.Fail(ClientIp(http), DateTime.UtcNow);
                return Results.Json(new CalleLix.Application.HqEnrollResponse(false,
                    "Kayıt kodu geçersiz, kullanılmış veya süresi dolmuş. Genel merkezden yeni kod alın.", null, null), SyncJson.Options);
            }

            // Şube kimliği ile şube kodu arasındaki bağ sınanır.
            var mevcut = await db.Branches.FirstOrDefaultAsync(x => x.Id == req.BranchId);
            // Refuses when another branch id already holds this branch code. This case is not
            // counted against the throttle.
            var catisma = await db.Branches.AnyAsync(
                x => x.Code == code.BranchCode && x.Id != req.BranchId);
            if (catisma)
                return Results.Json(new CalleLix.Application.HqEnrollResponse(false,
                    $"{code.BranchCode} kodlu başka bir şube zaten kayıtlı.", null, null), SyncJson.Options);

            // The comparison ignores case, so an existing "ist01" accepts a code issued for
            // "IST01".
            if (mevcut is not null && !string.Equals(mevcut.Code, code.BranchCode, StringComparison.OrdinalIgnoreCase))
            {
                // Aynı kimlik, farklı şube kodu: kayıt reddedilir ve denetim kaydına yazılır.
                enrollThrottle.Fail(ClientIp(http), DateTime.UtcNow);
                db.Audit.Add(new HqAudit { Actor = "şube kaydı", Action = "Reddedildi: başka şubenin kimliği",
                    Detail = $"kod {code.BranchCode}, kimlik {req.BranchId} ({mevcut.Code}) · {ClientIp(http)}" });
                // The refusal and its audit record are saved before returning, so the attempt is
                // recorded even though nothing else changes.
                await db.SaveChangesAsync();
                return Results.Json(new CalleLix.Application.HqEnrollResponse(false,
                    "Bu şube kimliği genel merkezde başka bir şube koduyla kayıtlı; kayıt reddedildi.", null, null),
                    SyncJson.Options);
            }

            // Yeni şube kaydı yalnız lisans izin veriyorsa; var olan etkin şubenin yenilemesi
            // her zaman serbest. Sayım genel merkezde yapılır.
            if (mevcut is null || !mevcut.IsActive)
            {
                // With no allowance delegate configured, the NotConfigured value is used.
                var al = o.Allowance is not null ? await o.Allowance()
                    : HqAllowance.NotConfigured;
                // The requesting id is excluded, so reactivating an inactive branch is not counted
                // against itself. With MaxBranches 3 and 3 other active branches the request is
                // refused; with 2 it proceeds.
                var aktif = await db.Branches.CountAsync(x => x.IsActive && x.Id != req.BranchId);
                // An unlicensed state takes priority over the count check, and its message is
                // returned as given.
                var red = !al.Licensed ? al.Message
                    : aktif >= al.MaxBranches
                        ? $"Lisansınız {al.MaxBranches} şubeye izin veriyor; {aktif} şube zaten kayıtlı. Ek şube için lisansınızı yükseltin."
                    : null;
                if (red is not null)
                {
                    db.Audit.Add(new HqAudit { Actor = $"şube:{code.BranchCode}", Action = "Şube kaydı reddedildi (şube hakkı)", Detail = red });
                    await db.SaveChangesAsync();
                    return Results.Json(new CalleLix.Application.HqEnrollResponse(false, red, null, null), SyncJson.Options);
                }
            }

            // 32 random bytes encode to 44 Base64 characters. The plain key leaves the server only
            // in this response; afterwards only its hash exists.
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // An existing row is updated in place, which covers renewal and reactivation;
            // otherwise a new branch is added under the requested id.
            var br = mevcut ?? db.Branches.Add(new HqBranch { Id = req.BranchId }).Entity;
            br.Code = code.BranchCode;
            br.Name = code.BranchName;
            br.KeyHash = Sha(key);
            br.IsActive = true;
            br.MachineName = req.MachineName;
            br.AppVersion = req.AppVersion;
            // Marking the code as used makes it single-use, and later attempts with it fail at the
            // UsedAt check.
            code.UsedAt = DateTime.UtcNow;
            code.UsedByBranchId = req.BranchId;
            db.Audit.Add(new HqAudit { Actor = $"şube:{code.BranchCode}", Action = "Şube kaydı", Detail = $"{code.BranchName} ({req.MachineName}) {req.BranchId}" });
            // One SaveChanges writes the branch, the code update and the audit record together.
            await db.SaveChangesAsync();

            return Results.Json(new CalleLix.Application.HqEnrollResponse(true, null, key, "CalleLix Genel Merkez", code.BranchCode, code.BranchName), SyncJson.Options);
        });

        // Push requires the branch key header and a parsable body before it takes the lock, so
        // slow or malformed uploads do not hold other branches back.
        app.MapPost("/api/hq/push", async (HttpContext http, IDbContextFactory<HqDbContext> f) =>
        {
            var key = http.Request.Headers["X-Quadano-Branch"].ToString();
            if (string.IsNullOrEmpty(key)) return Results.StatusCode(401);
            var req = await http.Request.ReadFromJsonAsync<SyncPushRequest>(SyncJson.Options);
            if (req is null) return Results.BadRequest();

            // Only one push is applied at a time. The finally block releases the lock on every
            // path, including the 401 and mismatch returns.
            await ingestLock.WaitAsync();
            try
            {
                using var db = f.CreateDbContext();
                var hash = Sha(key);
                // Only active branches authenticate, so deactivating a branch stops its key from
                // working.
                var br = await db.Branches.FirstOrDefaultAsync(x => x.KeyHash == hash && x.IsActive);
                if (br is null) return Results.StatusCode(401);

                // Anahtar, istekteki şube kimliğiyle eşleşmek zorunda.
                if (br.Id != req.BranchId)
                    return Results.Json(new CalleLix.Application.SyncPushResponse(false, 0, [],
                        "Şube kimliği anahtarla uyuşmuyor; veri kabul edilmedi."), SyncJson.Options);

                // HqIngest.ApplyAsync does the actual work, and its result is returned to the
                // branch unchanged.
                var r = await HqIngest.ApplyAsync(db, br, req);
                return Results.Json(r, SyncJson.Options);
            }
            finally { ingestLock.Release(); }
        });

        // The branch query value must equal the id bound to the key, so a key cannot read another
        // branch's inbox.
        app.MapGet("/api/hq/inbox", async (HttpContext http, IDbContextFactory<HqDbContext> f, Guid branch) =>
        {
            var key = http.Request.Headers["X-Quadano-Branch"].ToString();
            if (string.IsNullOrEmpty(key)) return Results.StatusCode(401);
            using var db = f.CreateDbContext();
            var hash = Sha(key);
            var me = await db.Branches.AsNoTracking().FirstOrDefaultAsync(x => x.KeyHash == hash && x.IsActive);
            if (me is null || me.Id != branch)
                return Results.StatusCode(401);

            // Only transfers updated within the last 120 days are returned.
            var since = DateTime.UtcNow.AddDays(-120);
            // Peers are every other active branch, ordered by code.
            var peers = await db.Branches.AsNoTracking().Where(x => x.IsActive && x.Id != me.Id)
                .OrderBy(x => x.Code)
                .Select(x => new BranchPeer(x.Id, x.Code, x.Name)).ToListAsync();
            // Transfers where this branch is either sender or receiver are ordered by creation
            // time, and each stored payload is deserialised back into a SyncTransfer.
            var transfers = await db.Transfers.AsNoTracking()
                .Where(t => (t.ToBranchId == me.Id || t.FromBranchId == me.Id) && t.UpdatedAt >= since)
                .OrderBy(t => t.CreatedAt).ToListAsync();
            var inbox = new HqInbox(peers, transfers.Select(t => SyncJson.Read<CalleLix.Application.SyncTransfer>(t.Payload)).ToList());
            return Results.Json(inbox, SyncJson.Options);
        });

        app.MapPost("/api/hq/login", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions sessions) =>
        {
            // Read with the default JSON options, unlike the branch endpoints that use
            // SyncJson.Options.
            var req = await http.Request.ReadFromJsonAsync<LoginReq>();
            if (req is null) return Results.BadRequest();
            if (loginThrottle.IsBlocked(ClientIp(http), DateTime.UtcNow))
                return Results.Json(new { Ok = false, Error = "Çok sayıda hatalı deneme yapıldı; bu adres bir süre engellendi. Birkaç dakika sonra yeniden deneyin." });
            using var db = f.CreateDbContext();
            // The username is trimmed and lower-cased with the current culture before an exact
            // match.
            var u = await db.Users.FirstOrDefaultAsync(x => x.Username == req.Username.Trim().ToLower());
            // An unknown or inactive user gets the same message as a wrong password, and still
            // counts against the address throttle.
            if (u is null || !u.IsActive)
            {
                loginThrottle.Fail(ClientIp(http), DateTime.UtcNow);
                return Results.Json(new { Ok = false, Error = "Kullanıcı adı veya şifre hatalı." });
            }
            // A locked account is refused before the password is checked, and the attempt is not
            // counted.
            if (u.LockedUntil > DateTime.UtcNow) return Results.Json(new { Ok = false, Error = "Çok sayıda hatalı deneme; hesap birkaç dakika kilitli." });
            if (!CalleLix.Infrastructure.Services.PasswordHasher.Verify(req.Password, u.PasswordHash))
            {
                u.FailedLogins++;
                // The fifth consecutive failure locks the account for 5 minutes and resets the
                // counter. For example, a count of 4 becomes 5, triggers the lock and returns to
                // 0.
                if (u.FailedLogins >= 5) { u.LockedUntil = DateTime.UtcNow.AddMinutes(5); u.FailedLogins = 0; }
                loginThrottle.Fail(ClientIp(http), DateTime.UtcNow);
                await db.SaveChangesAsync();
                return Results.Json(new { Ok = false, Error = "Kullanıcı adı veya şifre hatalı." });
            }
            // A successful login clears both the failure count and any expired lock.
            u.FailedLogins = 0; u.LockedUntil = null;
            await db.SaveChangesAsync();
            return Results.Json(new { Ok = true, Token = sessions.Open(u), u.DisplayName, u.IsAdmin });
        });

        app.MapGet("/api/hq/branches", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            if (s.Get(http) is null) return Results.StatusCode(401);
            using var db = f.CreateDbContext();
            // Rejected records are grouped per branch into a dictionary. Branches with none get 0
            // through GetValueOrDefault.
            var rejected = (await db.Rejected.AsNoTracking().GroupBy(r => r.BranchId)
                .Select(g => new { g.Key, N = g.Count() }).ToListAsync()).ToDictionary(x => x.Key, x => x.N);
            // Only branches this user may see are listed, and each is annotated with its staleness
            // against StaleAfter.
            var list = await HqReports.VisibleBranchesAsync(db, s.Get(http)!);
            return Results.Json(list.Select(x => HqReports.Freshness(x, o.StaleAfter, rejected.GetValueOrDefault(x.Id))).ToList());
        });

        app.MapGet("/api/hq/report", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s, string from, string to, string branch) =>
        {
            var u = s.Get(http); if (u is null) return Results.StatusCode(401);
            // An unparsable from value falls back to today's local date, and a missing to value
            // falls back to from. Both are parsed with the current culture and cut to whole dates.
            if (!DateTime.TryParse(from, out var fd)) fd = DateTime.Today;
            if (!DateTime.TryParse(to, out var td)) td = fd;
            using var db = f.CreateDbContext();
            // A branch value is checked against the user's visibility; an empty value means no
            // branch filter.
            var (bid, deny) = await BranchFilterAsync(db, u, branch, http);
            if (deny is not null) return deny;
            return Results.Json(await HqReports.SalesAsync(db, u, fd.Date, td.Date, bid, o.StaleAfter));
        });

        // Both the search text and the branch are optional.
        app.MapGet("/api/hq/stock", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s, string? q, string? branch) =>
        {
            var u = s.Get(http); if (u is null) return Results.StatusCode(401);
            using var db = f.CreateDbContext();
            var (bid, deny) = await BranchFilterAsync(db, u, branch, http);
            if (deny is not null) return deny;
            return Results.Json(await HqReports.StockAsync(db, u, q, bid));
        });

        // Lisans durumu ve kullanım.
        app.MapGet("/api/hq/license", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            if (s.Get(http) is null) return Results.StatusCode(401);
            var al = o.Allowance is not null ? await o.Allowance()
                : HqAllowance.NotConfigured;
            using var db = f.CreateDbContext();
            // This counts every active branch, whereas enrolment excludes the requesting id.
            var aktif = await db.Branches.CountAsync(x => x.IsActive);
            return Results.Json(new
            {
                Licensed = al.Licensed,
                MaxBranches = al.MaxBranches == int.MaxValue ? (int?)null : al.MaxBranches,
                ActiveBranches = aktif,
                Message = al.Message
            });
        });

        app.MapPost("/api/hq/enroll-code", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            var u = s.Get(http);
            // Anonymous users also get 403 here, not 401.
            if (u is null || !u.IsAdmin) return Results.StatusCode(403);
            var req = await http.Request.ReadFromJsonAsync<EnrollCodeReq>();
            if (req is null) return Results.BadRequest();

            using var db = f.CreateDbContext();
            // Yeni şube = lisans hakkı. Var olan şubeye kod üretmek (anahtar yenileme)
            // serbest; yeni şube kodu yalnız lisans boş bir yuva gösteriyorsa üretilir.
            var kod = (req.BranchCode ?? "").Trim().ToUpperInvariant();
            // The code is normalised as at enrolment. An active branch with this exact code gets a
            // renewal code with no licence check.
            var mevcut = await db.Branches.AnyAsync(x => x.Code == kod && x.IsActive);
            if (!mevcut)
            {
                var al = o.Allowance is not null ? await o.Allowance()
                    : HqAllowance.NotConfigured;
                var aktif = await db.Branches.CountAsync(x => x.IsActive);
                if (!al.Licensed) return Results.Json(new { Ok = false, Error = al.Message });
                if (aktif >= al.MaxBranches)
                    return Results.Json(new { Ok = false, Error = $"Lisansınız {al.MaxBranches} şubeye izin veriyor; {aktif} şube kayıtlı. Ek şube için lisansınızı yükseltin." });
            }
            try
            {
                // Validation failures inside HqAdmin surface as PosException and are returned as a
                // JSON error, not an HTTP error.
                var acik = await HqAdmin.CreateEnrollCodeAsync(db, req.BranchCode ?? "", req.BranchName ?? "", u.Username);
                return Results.Json(new { Ok = true, Code = acik });
            }
            catch (PosException ex) { return Results.Json(new { Ok = false, Error = ex.Message }); }
        });

        // Kullanıcı yönetimi
        app.MapGet("/api/hq/users", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            var c = s.Get(http); if (c is null || !c.IsAdmin) return Results.StatusCode(403);
            using var db = f.CreateDbContext();
            // BranchAccess holds comma-separated branch ids, so the map is keyed by the id string.
            // Ids with no branch show as "?", and "*" is shown as all branches.
            var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(x => x.Id.ToString(), x => x.Code);
            var users = await db.Users.AsNoTracking().OrderBy(u => u.Username).ToListAsync();
            return Results.Json(users.Select(u => new
            {
                u.Username,
                u.DisplayName,
                u.IsAdmin,
                u.IsActive,
                Access = u.BranchAccess == "*" ? "Bütün şubeler"
                                : string.Join(", ", u.BranchAccess.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Select(id => branches.GetValueOrDefault(id, "?")))
            }));
        });
        // Admins are always stored with "*" access, whatever branch codes were sent.
        app.MapPost("/api/hq/users", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            var cu = s.Get(http); if (cu is null || !cu.IsAdmin) return Results.StatusCode(403);
            var req = await http.Request.ReadFromJsonAsync<UserReq>();
            if (req is null) return Results.BadRequest();
            using var db = f.CreateDbContext();
            try
            {
                await HqAdmin.CreateUserAsync(db, req.Username, req.DisplayName, req.Password,
                    req.IsAdmin, req.IsAdmin ? "*" : req.BranchCodes, cu.Username);
                return Results.Json(new { Ok = true });
            }
            catch (PosException ex) { return Results.Json(new { Ok = false, Error = ex.Message }); }
        });
        app.MapPost("/api/hq/users/access", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            var cu = s.Get(http); if (cu is null || !cu.IsAdmin) return Results.StatusCode(403);
            var req = await http.Request.ReadFromJsonAsync<AccessReq>();
            if (req is null) return Results.BadRequest();
            using var db = f.CreateDbContext();
            try
            {
                // The acting admin's username is passed along with the change.
                await HqAdmin.SetAccessAsync(db, req.Username, req.BranchCodes, req.IsActive, cu.Username);
                return Results.Json(new { Ok = true });
            }
            catch (PosException ex) { return Results.Json(new { Ok = false, Error = ex.Message }); }
        });
        // Returns the 50 most recent codes without their hashes. A used code reports as used even
        // after it has expired.
        app.MapGet("/api/hq/enroll-codes", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            var cu = s.Get(http); if (cu is null || !cu.IsAdmin) return Results.StatusCode(403);
            using var db = f.CreateDbContext();
            var codes = await db.EnrollCodes.AsNoTracking().OrderByDescending(c => c.CreatedAt).Take(50).ToListAsync();
            return Results.Json(codes.Select(c => new
            {
                c.BranchCode,
                c.BranchName,
                c.CreatedAt,
                c.ExpiresAt,
                c.UsedAt,
                Status = c.UsedAt is not null ? "Kullanıldı"
                       : c.ExpiresAt < DateTime.UtcNow ? "Süresi doldu"
                       : "Geçerli"
            }));
        });
        app.MapGet("/api/hq/transfers", async (HttpContext http, IDbContextFactory<HqDbContext> f, HqSessions s) =>
        {
            var u = s.Get(http); if (u is null) return Results.StatusCode(401);
            using var db = f.CreateDbContext();
            var visible = (await HqReports.VisibleBranchesAsync(db, u)).Select(b => b.Id).ToHashSet();
            // The newest 300 transfers are fetched before the visibility filter, so a user may see
            // fewer than 300 even when older visible ones exist.
            var list = await db.Transfers.AsNoTracking().OrderByDescending(t => t.CreatedAt).Take(300).ToListAsync();
            return Results.Json(list.Where(t => visible.Contains(t.FromBranchId) || visible.Contains(t.ToBranchId))
                .Select(t => SyncJson.Read<CalleLix.Application.SyncTransfer>(t.Payload)).ToList());
        });

        // Returns once the server is listening; requests are handled in the background.
        await app.StartAsync();
        return app;
    }

    /// <summary>Panonun bildirdiği şube kimliğine güvenilmez; bir kimlik verildiğinde
    /// kullanıcının o şubeyi görüp görmediği sunucuda sınanır.</summary>
    private static async Task<(Guid? id, IResult? deny)> BranchFilterAsync(
        HqDbContext db, HqSessions.HqUserView u, string? branch, HttpContext http)
    {
        // An empty or blank value applies no branch filter.
        if (string.IsNullOrWhiteSpace(branch)) return (null, null);
        // A value that is not a Guid is a bad request and is not audited.
        if (!Guid.TryParse(branch, out var id)) return (null, Results.BadRequest());
        var gorulen = await HqReports.VisibleBranchesAsync(db, u);
        if (gorulen.Any(b => b.Id == id)) return (id, null);
        // The refusal is audited with the request path, the branch id and the remote address
        // before the 403 is returned.
        db.Audit.Add(new HqAudit
        {
            Actor = u.Username,
            Action = "Yetkisiz şube isteği reddedildi",
            Detail = $"{http.Request.Path} şube {id} · {http.Connection.RemoteIpAddress}",
        });
        await db.SaveChangesAsync();
        return (null, Results.StatusCode(403));
    }

    /// <summary>
    /// Produces the upper-case hex SHA-256 of the UTF-8 bytes, always 64 characters. Enrolment
    /// codes and branch keys are hashed and compared this way.
    /// </summary>
    public static string Sha(string s) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

    private static string? _panel;
    /// <summary>
    /// The cache is not locked, so simultaneous first requests may each read the resource; each of
    /// them stores the same text.
    /// </summary>
    private static string Panel()
    {
        if (_panel is not null) return _panel;
        // Assumes an embedded resource named panel.html; the null-forgiving operator suppresses
        // the null check.
        using var stream = typeof(HqHost).Assembly.GetManifestResourceStream("panel.html")!;
        using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);
        return _panel = sr.ReadToEnd();
    }

    public static X509Certificate2 LoadOrCreateCertificate(string dataDir)
    {
        var path = Path.Combine(dataDir, "genel-merkez.pfx");
        // The PFX password is kept in this separate file, encrypted with DPAPI.
        var secret = Path.Combine(dataDir, "genel-merkez.key");

        // Both files must be present. If either is missing, a new certificate is created and both
        // files are overwritten.
        if (File.Exists(path) && File.Exists(secret))
        {
            // LocalMachine scope ties the encrypted password to this machine, not to the account
            // that wrote it.
            var pass = System.Text.Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(secret), null, DataProtectionScope.LocalMachine));
            return X509CertificateLoader.LoadPkcs12FromFile(path, pass,
                X509KeyStorageFlags.Exportable);
        }

        var cert = CreateCertificate(Environment.MachineName);
        // 24 random bytes give a 48-character hex password.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, password));
        File.WriteAllBytes(secret, ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
        // Reloading from the written file means the returned certificate comes from the same PFX
        // that later starts will read.
        return X509CertificateLoader.LoadPkcs12FromFile(path, password,
            X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Creates a self-signed RSA-2048 certificate signed with SHA-256. It is valid from one day ago
    /// to ten years ahead, so small clock differences do not make it not yet valid.
    /// </summary>
    public static X509Certificate2 CreateCertificate(string host)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN=CalleLix Genel Merkez ({host})",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        // The alternative names are the given host, localhost and the IPv4 loopback address, so
        // clients reaching the server by any of these names get a matching certificate.
        san.AddDnsName(host);
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // The round trip through a PFX with an empty password loads the key with the Exportable
        // flag, which the Export call in LoadOrCreateCertificate relies on.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx, ""), "",
            X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// These request bodies belong to the panel endpoints and are read with the default JSON
    /// options.
    /// </summary>
    public sealed record LoginReq(string Username, string Password);
    public sealed record EnrollCodeReq(string BranchCode, string BranchName);
    public sealed record UserReq(string Username, string DisplayName, string Password, bool IsAdmin, string BranchCodes);
    public sealed record AccessReq(string Username, string BranchCodes, bool IsActive);

    /// <summary>
    /// Requests with no remote address all fall under "?" and so share one throttle entry.
    /// </summary>
    internal static string ClientIp(Microsoft.AspNetCore.Http.HttpContext h)
        => h.Connection.RemoteIpAddress?.ToString() ?? "?";
}
