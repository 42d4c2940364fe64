/*
 * Manages staff accounts, their passwords and PINs, PIN login with a temporary lockout, and
 * read-only views of a user's activity and the audit trail. Every public method opens its own
 * short-lived PosDbContext from the injected factory and disposes it before returning, so no
 * tracked entities carry across calls. The acting user always arrives as a SessionUser argument.
 * Account-changing methods check permissions and input first, then change the entity and add an
 * AuditLog row in the same context, and commit both with one SaveChangesAsync. Owner-role accounts
 * have extra guards, and the last active Owner cannot be demoted or deactivated.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Personel/vardiya periyodu/işlem geçmişi. Oturumu açan personelin kimliği
/// açık parametrelerden gelir; ambient oturum yoktur.
/// </summary>
public sealed class StaffService : IStaffService
{
    /// <summary>
    /// A factory is held instead of a context because each method creates and disposes its own
    /// context.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _df;
    public StaffService(IDbContextFactory<PosDbContext> f) => _df = f;

    /// <summary>
    /// The PIN flag is true whenever any PIN hash is stored. The last flag marks custom
    /// permissions, and it is never true for an Owner even if a CSV is stored.
    /// </summary>
    private static StaffRow Row(AppUser u) => new(u.Id, u.Username, u.DisplayName, u.Role, u.IsActive,
        u.PinHash != null, u.CreatedAt, u.LastLoginAt, Permissions.Effective(u.Role, u.PermissionsCsv),
        u.Role != CalleLix.Domain.Role.Owner && !string.IsNullOrWhiteSpace(u.PermissionsCsv));

    public async Task<List<StaffRow>> ListAsync()
    {
        await using var db = _df.CreateDbContext();
        // The whole table is loaded and then sorted in memory: active users first, then higher
        // Role enum values first, then by display name.
        var users = await db.Users.AsNoTracking().ToListAsync();
        return users.OrderByDescending(u => u.IsActive).ThenByDescending(u => u.Role)
            .ThenBy(u => u.DisplayName).Select(Row).ToList();
    }

    /// <summary>Personel işlemleri personel yönetimi yetkisi ister.</summary>
    private static void Require(SessionUser by)
    {
        // Throwing rather than returning a bool lets each caller make this its first statement and
        // stop there.
        if (!by.Can(Permission.UserManagement)) throw new PosException("Personel yönetimi yetkiniz yok.");
    }

    private static string CleanUsername(string s)
    {
        // Null is treated as empty, so it fails the length check with the same message. For
        // example, " Ali.K " becomes "ali.k". char.IsLetterOrDigit also accepts non-ASCII letters.
        var u = (s ?? "").Trim().ToLowerInvariant();
        if (u.Length < 3 || !u.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw new PosException("Kullanıcı adı en az 3 karakter olmalı; harf, rakam, nokta ve tire kullanılabilir.");
        return u;
    }

    private static void CheckPassword(string pw)
    {
        // Only the length is checked, and null is rejected with the same message.
        if (pw is null || pw.Length < 6) throw new PosException("Şifre en az 6 karakter olmalı.");
    }

    // Tek tip rakamlardan oluşan veya ardışık (1234, 12345, 123456) PIN'ler reddedilir.
    private static string? CleanPin(string? pin)
    {
        // A blank or null PIN means "no PIN", and callers store it as a null PinHash, which
        // removes the PIN in SetPinAsync.
        if (string.IsNullOrWhiteSpace(pin)) return null;
        pin = pin.Trim();
        // After trimming, the PIN must be 4 to 6 characters. char.IsAsciiDigit rejects other
        // Unicode digits.
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
            throw new PosException("PIN 4–6 rakam olmalı.");
        // "7777" has one distinct character and is rejected, while "7778" passes. Only the three
        // exact strings count as sequences, so "2345" is accepted.
        var allDigitsTheSame = pin.Distinct().Count() == 1;
        var isCommonSequence = pin is "1234" or "12345" or "123456";
        if (allDigitsTheSame || isCommonSequence)
            throw new PosException("Bu PIN çok kolay tahmin edilir; başka bir PIN seçin.");
        return pin;
    }

    /// <summary>
    /// Custom permissions are kept only for non-Owner roles and only when a list is supplied.
    /// Otherwise the stored CSV becomes null.
    /// </summary>
    private static string? Csv(StaffInput i) =>
        i.Role != CalleLix.Domain.Role.Owner && i.CustomPermissions != null ? Permissions.ToCsv(i.CustomPermissions) : null;

    public async Task<Guid> CreateAsync(StaffInput input, string password, string? pin, SessionUser by)
    {
        // The permission check comes first, then the Owner-creation guard, then field validation.
        // No context is opened until all of them pass.
        Require(by);
        if (input.Role == CalleLix.Domain.Role.Owner && by.Role != CalleLix.Domain.Role.Owner)
            throw new PosException("Yönetici hesabını yalnızca yönetici oluşturabilir.");
        var name = CleanUsername(input.Username);
        if (string.IsNullOrWhiteSpace(input.DisplayName)) throw new PosException("Ad soyad gerekli.");
        CheckPassword(password);
        var clean = CleanPin(pin);
        await using var db = _df.CreateDbContext();
        // Uniqueness is checked against the normalized name, so "Ali" and "ali" collide.
        if (await db.Users.AnyAsync(u => u.Username == name)) throw new PosException("Bu kullanıcı adı zaten kullanılıyor.");
        var u = new AppUser
        {
            Username = name, DisplayName = input.DisplayName.Trim(),
            Role = input.Role, IsActive = input.IsActive,
            PasswordHash = PasswordHasher.Hash(password),
            PinHash = clean is null ? null : PasswordHasher.Hash(clean),
            PermissionsCsv = Csv(input)
        };
        db.Users.Add(u);
        // The audit row goes into the same context, so the user and its log are committed together
        // by the single save below.
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Personel eklendi",
            Detail = $"{u.DisplayName} ({u.Username}), {RoleName(u.Role)}" });
        await db.SaveChangesAsync();
        return u.Id;
    }

    /// <summary>
    /// Any role other than Manager or Owner gets the cashier label.
    /// </summary>
    public static string RoleName(Role r) => r switch { Role.Manager => "Müdür", Role.Owner => "Yönetici", _ => "Kasiyer" };

    public async Task UpdateAsync(Guid id, StaffInput input, SessionUser by)
    {
        Require(by);
        await using var db = _df.CreateDbContext();
        // FindAsync returns a tracked entity, so the property assignments below are saved without
        // an explicit Update call.
        var u = await db.Users.FindAsync(id) ?? throw new PosException("Personel bulunamadı.");
        // Yönetici (Admin) hesabı yalnızca yönetici tarafından yönetilir
        if ((u.Role == Role.Owner || input.Role == Role.Owner) && by.Role != Role.Owner)
            throw new PosException("Yönetici hesabını yalnızca yönetici değiştirebilir.");
        // The checks run in this order: Owner guard, name required, last-active-Owner guard,
        // self-change guard. The Owner count includes this user, so with exactly one active Owner
        // the count is 1, and demoting or deactivating that Owner is refused.
        if (string.IsNullOrWhiteSpace(input.DisplayName)) throw new PosException("Ad soyad gerekli.");
        // Son aktif yönetici pasife alınamaz / daha düşük role indirilemez
        if (u.Role == Role.Owner && u.IsActive && (input.Role != Role.Owner || !input.IsActive)
            && await db.Users.CountAsync(x => x.Role == Role.Owner && x.IsActive) <= 1)
            throw new PosException("Son etkin yönetici hesabı pasife alınamaz veya rolü değiştirilemez.");
        // Kendi hesabını pasif yapmak/düşürmek girişi kilitler
        if (u.Id == by.Id && (!input.IsActive || input.Role != u.Role))
            throw new PosException("Kendi hesabınızın rolünü veya durumunu değiştiremezsiniz.");
        // Kullanıcı adı değiştiriliyorsa benzersiz olmalı ve geçerli biçimde olmalı
        var name = CleanUsername(input.Username);
        // The duplicate query runs only when the name actually changes, so keeping the current
        // name never matches its own row.
        if (name != u.Username && await db.Users.AnyAsync(x => x.Username == name))
            throw new PosException("Bu kullanıcı adı zaten kullanılıyor.");
        // This snapshot must be taken before the assignments below overwrite the role and status.
        var before = RoleName(u.Role) + ", " + (u.IsActive ? "aktif" : "pasif");
        u.Username = name;
        u.DisplayName = input.DisplayName.Trim();
        u.Role = input.Role;
        u.IsActive = input.IsActive;
        // The CSV is recomputed from the input each time, so changing a user to Owner, or sending
        // no list, clears any stored custom permissions.
        u.PermissionsCsv = Csv(input);
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Personel güncellendi",
            Detail = $"{u.DisplayName}: {before} → {RoleName(u.Role)}, {(u.IsActive ? "aktif" : "pasif")}"
                + (u.PermissionsCsv is null ? "" : ", özel yetkiler") });
        await db.SaveChangesAsync();
    }

    public async Task ResetPasswordAsync(Guid id, string newPassword, SessionUser by)
    {
        // Kendi şifresini değiştirmek yetki istemez; başkasınınki personel yönetimi ister
        if (by.Id != id) Require(by);
        // Passwords are checked only for length here; hashing happens only after the account is
        // found and the Owner guard passes.
        CheckPassword(newPassword);
        await using var db = _df.CreateDbContext();
        var u = await db.Users.FindAsync(id) ?? throw new PosException("Personel bulunamadı.");
        // This also applies on the self path, but an Owner changing their own password passes
        // because their role is Owner.
        if (u.Role == Role.Owner && by.Role != Role.Owner)
            throw new PosException("Yönetici şifresini yalnızca yönetici değiştirebilir.");
        u.PasswordHash = PasswordHasher.Hash(newPassword);
        // Clearing the counter and the lock lifts any PIN lockout set by LoginWithPinAsync.
        u.FailedAttempts = 0; u.LockedUntil = null;
        db.AuditLogs.Add(new AuditLog { UserId = by.Id,
            Action = by.Id == id ? "Şifre değiştirildi" : "Şifre sıfırlandı", Detail = u.DisplayName });
        await db.SaveChangesAsync();
    }

    /// <summary>PIN belirle (en az 4 rakam) veya pin=null ile kaldır.</summary>
    public async Task SetPinAsync(Guid id, string? pin, SessionUser by)
    {
        // Kendi PIN'ini koymak serbesttir; başkasının PIN'ini belirlemek yönetici işi
        if (by.Id != id) Require(by);
        // The PIN is validated before the context is opened. A null or blank value clears the PIN.
        var clean = CleanPin(pin);
        await using var db = _df.CreateDbContext();
        var u = await db.Users.FindAsync(id) ?? throw new PosException("Personel bulunamadı.");
        if (u.Role == Role.Owner && by.Role != Role.Owner)
            throw new PosException("Yönetici PIN'ini yalnızca yönetici değiştirebilir.");
        u.PinHash = clean is null ? null : PasswordHasher.Hash(clean);
        db.AuditLogs.Add(new AuditLog { UserId = by.Id,
            Action = clean is null ? "PIN kaldırıldı" : "PIN belirlendi", Detail = u.DisplayName });
        await db.SaveChangesAsync();
    }

    /// <summary>PIN ile hızlı giriş; 5 hatalı denemede hesap 5 dakika kilitlenir.</summary>
    public async Task<SessionUser?> LoginWithPinAsync(string username, string pin)
    {
        await using var db = _df.CreateDbContext();
        // The name is normalized like CleanUsername but not validated, so a malformed name simply
        // finds no user.
        var name = (username ?? "").Trim().ToLowerInvariant();
        // Inactive users are not matched, so they get the same null result as an unknown name.
        var u = await db.Users.FirstOrDefaultAsync(x => x.Username == name && x.IsActive);
        // Unknown users and users without a PIN return null, while a locked account throws a
        // message.
        if (u is null || u.PinHash is null) return null;
        if (u.LockedUntil is { } until && until > DateTime.UtcNow)
            throw new PosException($"Çok fazla hatalı deneme. {Math.Max(1, (int)Math.Ceiling((until - DateTime.UtcNow).TotalMinutes))} dakika sonra tekrar deneyin.");
        // The lock check comes before verification, so attempts during a lock never reach the
        // counter.
        if (!PasswordHasher.Verify((pin ?? "").Trim(), u.PinHash))
        {
            u.FailedAttempts++;
            if (u.FailedAttempts >= 5)
            {
                // On the fifth consecutive failure the account is locked for five minutes and the
                // counter is reset to 0. After the lock expires, the user gets five more tries.
                u.LockedUntil = DateTime.UtcNow.AddMinutes(5); u.FailedAttempts = 0;
                db.AuditLogs.Add(new AuditLog { UserId = u.Id, Action = "Giriş kilitlendi", Detail = "5 hatalı PIN" });
            }
            // The incremented counter must be saved even though the method returns null; otherwise
            // failures would never accumulate.
            await db.SaveChangesAsync(); return null;
        }
        u.FailedAttempts = 0; u.LockedUntil = null; u.LastLoginAt = DateTime.UtcNow;
        db.AuditLogs.Add(new AuditLog { UserId = u.Id, Action = "Giriş", Detail = "PIN ile" });
        await db.SaveChangesAsync();
        // Effective permissions are derived from the role and the stored CSV at login time.
        return new SessionUser(u.Id, u.Username, u.DisplayName, u.Role, Permissions.Effective(u.Role, u.PermissionsCsv));
    }

    public async Task<List<LoginTile>> LoginTilesAsync()
    {
        await using var db = _df.CreateDbContext();
        // Only active users appear as tiles, sorted by name, each with a flag telling whether a
        // PIN exists.
        var users = await db.Users.AsNoTracking().Where(u => u.IsActive).ToListAsync();
        return users.OrderBy(u => u.DisplayName).Select(u => new LoginTile(u.Id, u.Username, u.DisplayName, u.Role, u.PinHash != null)).ToList();
    }

    public async Task<StaffActivity> ActivityAsync(Guid userId, DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _df.CreateDbContext();
        var name = await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => u.DisplayName).FirstOrDefaultAsync() ?? "?";
        // All ranges in this method are half-open, from fromUtc inclusive to toUtc exclusive.
        // Sales of every status are loaded for the list, but the totals use only completed ones.
        var sales = await db.Sales.AsNoTracking().Include(s => s.Payments)
            .Where(s => s.UserId == userId && s.CreatedAt >= fromUtc && s.CreatedAt < toUtc)
            .OrderByDescending(s => s.CreatedAt).ToListAsync();
        var done = sales.Where(s => s.Status == SaleStatus.Completed).ToList();
        var refunds = await db.Refunds.AsNoTracking()
            .Where(r => r.UserId == userId && r.CreatedAt >= fromUtc && r.CreatedAt < toUtc).ToListAsync();
        // Cancellations are counted by who cancelled the sale, not who made it.
        var cancels = await db.Sales.AsNoTracking()
            .CountAsync(s => s.CancelledByUserId == userId && s.CancelledAt >= fromUtc && s.CancelledAt < toUtc);
        // Shifts are selected by opening time, so a shift opened before fromUtc is excluded even
        // if it ran into the range.
        var shifts = await db.Shifts.AsNoTracking()
            .Where(s => s.UserId == userId && s.OpenedAt >= fromUtc && s.OpenedAt < toUtc).OrderByDescending(s => s.OpenedAt).ToListAsync();
        var shiftIds = shifts.Select(s => s.Id).ToList();
        var cash = await db.CashMovements.AsNoTracking().Where(c => shiftIds.Contains(c.ShiftId)).ToListAsync();
        // Only ShiftId is projected, and completed sales are counted per shift when the rows are
        // built.
        var shiftSales = await db.Sales.AsNoTracking().Where(s => shiftIds.Contains(s.ShiftId) && s.Status == SaleStatus.Completed)
            .Select(s => s.ShiftId).ToListAsync();
        return new StaffActivity(done.Count, done.Sum(s => s.Total), done.Sum(s => s.DiscountTotal), cancels,
            refunds.Count, refunds.Sum(r => r.Total),
            sales.Take(100).Select(s => new SaleRow(s.Id, s.ReceiptSeq, Time.Local(s.CreatedAt), s.Total, s.Status, name, SalesService.PaymentText(s.Payments))).ToList(),
            shifts.Select(s =>
            {
                var op = Time.Local(s.OpenedAt);
                var cl = s.ClosedAt is { } ca ? (DateTime?)Time.Local(ca) : null;
                var oc = s.OpeningCash;
                // Closed shifts use the stored expected cash. Open shifts compute it: an opening
                // of 100 plus movements of +50 and −20 gives 130.
                var exp = s.ClosedAt is not null ? s.ExpectedCash
                        : Money.Round(s.OpeningCash + cash.Where(x => x.ShiftId == s.Id).Sum(x => x.Amount));
                // Counted cash and difference exist only for closed shifts, so they stay null for
                // open ones.
                var counted = s.ClosedAt is not null ? (decimal?)s.CountedCash : null;
                var diff = s.ClosedAt is not null ? (decimal?)s.Difference : null;
                return new StaffShiftRow(op, cl, oc, exp, counted, diff, shiftSales.Count(x => x == s.Id));
            }).ToList());
    }

    /// <summary>Personel geçişini denetim kaydına yazar.</summary>
    public async Task LogSwitchAsync(SessionUser from, SessionUser to)
    {
        await using var db = _df.CreateDbContext();
        // The terminal name is added only when a terminal scope is set and a matching terminal row
        // is found.
        var term = TerminalScope.Current is { } tid
            ? await db.Terminals.AsNoTracking().Where(x => x.Id == tid).Select(x => x.Name).FirstOrDefaultAsync()
            : null;
        // The entry is attributed to the incoming user.
        db.AuditLogs.Add(new AuditLog { UserId = to.Id, Action = "Personel değişimi",
            Detail = $"{from.DisplayName} → {to.DisplayName}" + (term is null ? "" : $" · {term}") });
        await db.SaveChangesAsync();
    }

    public async Task LogoutAsync(SessionUser user)
    {
        await using var db = _df.CreateDbContext();
        // Logout only writes an audit row and has no permission check.
        db.AuditLogs.Add(new AuditLog { UserId = user.Id, Action = "Çıkış" });
        await db.SaveChangesAsync();
    }

    /// <summary>Denetim geçmişi — userId verilirse o personelin hareketleri.</summary>
    public async Task<List<AuditRow>> HistoryAsync(Guid? userId, int take = 200)
    {
        await using var db = _df.CreateDbContext();
        // Ids missing from this dictionary show as "?", and entries with no UserId show as
        // "sistem".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        var q = db.AuditLogs.AsNoTracking().AsQueryable();
        if (userId is { } id) q = q.Where(a => a.UserId == id);
        // Sorting and the take limit are applied in the database, newest entries first.
        var list = await q.OrderByDescending(a => a.CreatedAt).Take(take).ToListAsync();
        return list.Select(a => new AuditRow(Time.Local(a.CreatedAt),
            a.UserId is { } u ? users.GetValueOrDefault(u, "?") : "sistem", a.Action, a.Detail)).ToList();
    }
}
