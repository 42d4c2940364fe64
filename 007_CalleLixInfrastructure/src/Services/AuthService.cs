/*
 * Handles first-run owner creation and password login against the users table, and each method
 * opens its own short-lived context from the factory. HasUsersAsync and CreateOwnerAsync together
 * gate setup: once any user exists, owner creation is refused. LoginAsync keeps a failed-attempt
 * counter on the user row and locks the account for five minutes after five failures. Setup,
 * lockout and successful login each write an audit log entry.
 */
using CalleLix.Infrastructure.Persistence;
using CalleLix.Application;
using CalleLix.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class AuthService(IDbContextFactory<PosDbContext> factory) : IAuthService
{
    public async Task<bool> HasUsersAsync()
    {
        await using var db = factory.CreateDbContext();
        return await db.Users.AnyAsync();
    }

    public async Task<SessionUser> CreateOwnerAsync(string username, string displayName, string password)
    {
        // The username must contain non-whitespace text and the password must have at least six
        // characters, so a five-character password is rejected before any database work.
        if (string.IsNullOrWhiteSpace(username) || password.Length < 6)
            throw new PosException("Kullanıcı adı gerekli, şifre en az 6 karakter olmalı.");
        await using var db = factory.CreateDbContext();
        // Setup is one-time: any existing user row, active or not, blocks a second owner.
        if (await db.Users.AnyAsync())
            throw new PosException("Kurulum zaten yapılmış.");
        // The username is stored trimmed and lowercased, the same normalization LoginAsync applies
        // before lookup, so " Admin " later logs in as "admin".
        var u = new AppUser
        {
            Username = username.Trim().ToLowerInvariant(),
            DisplayName = displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            Role = Role.Owner
        };
        db.Users.Add(u);
        db.AuditLogs.Add(new AuditLog { UserId = u.Id, Action = "İlk kurulum", Detail = "Yönetici oluşturuldu" });
        await db.SaveChangesAsync();
        // The owner's session is returned with null permissions, whereas LoginAsync computes them.
        return new SessionUser(u.Id, u.Username, u.DisplayName, u.Role, null);
    }

    // Ürün 3.10: hesap kilitleme
    public async Task<SessionUser?> LoginAsync(string username, string password)
    {
        await using var db = factory.CreateDbContext();
        var name = username.Trim().ToLowerInvariant();
        // Inactive and unknown users both get null here, and no attempt is counted for them.
        var u = await db.Users.FirstOrDefaultAsync(x => x.Username == name && x.IsActive);
        if (u == null) return null;
        // The lock is checked before the password, so even a correct password fails while it
        // lasts. For example, 90 seconds left gives Ceiling(1.5) = 2 minutes, and Math.Max keeps
        // the figure at 1 or more.
        if (u.LockedUntil is { } until && until > DateTime.UtcNow)
            throw new PosException($"Çok fazla hatalı deneme. {Math.Max(1, (int)Math.Ceiling((until - DateTime.UtcNow).TotalMinutes))} dakika sonra tekrar deneyin.");
        if (!PasswordHasher.Verify(password, u.PasswordHash))
        {
            u.FailedAttempts++;
            // On the fifth consecutive failure the lock is set and the counter resets to 0, so
            // after five minutes the user gets five more tries.
            if (u.FailedAttempts >= 5)
            {
                u.LockedUntil = DateTime.UtcNow.AddMinutes(5);
                u.FailedAttempts = 0;
                db.AuditLogs.Add(new AuditLog { UserId = u.Id, Action = "Giriş kilitlendi", Detail = "5 hatalı şifre" });
            }
            await db.SaveChangesAsync();
            return null;
        }
        u.FailedAttempts = 0;
        u.LockedUntil = null;
        u.LastLoginAt = DateTime.UtcNow;
        db.AuditLogs.Add(new AuditLog { UserId = u.Id, Action = "Giriş", Detail = "Şifre ile" });
        await db.SaveChangesAsync();
        return new SessionUser(u.Id, u.Username, u.DisplayName, u.Role, Permissions.Effective(u.Role, u.PermissionsCsv));
    }
}
