/*
 * Creates branch enrollment codes and head-office panel users, and changes a user's branch access
 * and active flag; each change adds an audit row and is saved with a single SaveChangesAsync.
 * Inputs are normalized (trimmed and case-folded) before they are checked, and invalid input
 * throws PosException before anything is added to the context. ResolveAccessAsync turns
 * comma-separated branch codes into stored branch IDs for both user creation and access changes.
 */
using System.Security.Cryptography;
using CalleLix.Application;
using CalleLix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Hq;

/// <summary>Yönetim işlemleri: şube kayıt kodu üret, kullanıcı ekle — hepsi denetimlenir.</summary>
public static class HqAdmin
{
    /// <summary>
    /// 29 symbols: the letters I, O, Q, W, X and the digits 0 and 1 are left out, so a 10-character
    /// code has 29^10 possible values.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPRSTUVYZ23456789";

    /// <summary>Şube kayıt kodu üretir (7 gün geçerli). Ham kod YALNIZCA burada (bir kez) görünür; DB'de sadece hash var.</summary>
    public static async Task<string> CreateEnrollCodeAsync(HqDbContext db, string branchCode, string branchName, string actor)
    {
        // Normalizes before validating, so " mkb-01 " is checked and stored as "MKB-01"; a null
        // value becomes empty and fails the length check.
        branchCode = (branchCode ?? "").Trim().ToUpperInvariant();
        branchName = (branchName ?? "").Trim();
        if (branchCode.Length < 2 || branchCode.Length > 16 || !branchCode.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-'))
            throw new PosException("Şube kodu 2–16 karakter olmalı; yalnızca harf, rakam ve tire.");
        if (branchName.Length < 2 || branchName.Length > 60)
            throw new PosException("Şube adı 2–60 karakter olmalı.");

        // Each of the 10 characters is an independent uniform pick from
        // RandomNumberGenerator.GetInt32(29), which returns a value in the range 0–28.
        var code = new string(Enumerable.Range(0, 10).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
        // Only the SHA hash is stored, so the returned plain code cannot be recovered from the
        // database later.
        db.EnrollCodes.Add(new HqEnrollCode
        {
            CodeHash = HqHost.Sha(code),
            BranchCode = branchCode,
            BranchName = branchName,
            ExpiresAt = DateTime.UtcNow.AddDays(7)
        });
        db.Audit.Add(new HqAudit { Actor = actor, Action = "Şube kayıt kodu üretildi", Detail = $"{branchCode} · {branchName} (7 gün geçerli)" });
        // The enrollment code and its audit row are committed together in this single save.
        await db.SaveChangesAsync();
        return code;
    }

    public static async Task CreateUserAsync(HqDbContext db, string username, string displayName, string password,
        bool isAdmin, string branchCodes, string actor)
    {
        // Usernames are lowercased here, so the uniqueness check below treats "Ali" and "ali" as
        // the same name.
        username = (username ?? "").Trim().ToLowerInvariant();
        if (username.Length < 3) throw new PosException("Kullanıcı adı en az 3 karakter olmalı.");
        if ((password ?? "").Length < 8) throw new PosException("Şifre en az 8 karakter olmalı.");
        if (await db.Users.AnyAsync(u => u.Username == username)) throw new PosException("Bu kullanıcı adı zaten var.");

        // Yönetici bütün şubeleri görür ("*"); diğerleri seçtiği virgüllü şube kodlarına kilitlenir (örn. "MKB01,BAK02").
        var access = isAdmin ? "*" : await ResolveAccessAsync(db, branchCodes);

        db.Users.Add(new HqUser
        {
            Username = username,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username : displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            IsAdmin = isAdmin,
            BranchAccess = access
        });
        // The audit detail records the branch codes as typed, not the resolved branch IDs.
        db.Audit.Add(new HqAudit { Actor = actor, Action = "Panel kullanıcısı eklendi", Detail = $"{username} · {(isAdmin ? "yönetici" : "şubeler: " + branchCodes)}" });
        await db.SaveChangesAsync();
    }

    /// <summary>"ANK01,BAK02" / boş / "*" → kayıtlı şube ID'leri ya da "*". Tanınmayan kod varsa açıklayıcı hata.</summary>
    private static async Task<string> ResolveAccessAsync(HqDbContext db, string branchCodes)
    {
        branchCodes = (branchCodes ?? "").Trim();
        // Empty or null input yields an empty code list, no matching branches, and an empty access
        // string.
        if (branchCodes == "*") return "*";
        var codes = branchCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToUpperInvariant()).Distinct().ToList();
        var branches = await db.Branches.Where(b => codes.Contains(b.Code)).ToListAsync();
        var missing = codes.Except(branches.Select(b => b.Code)).ToList();
        if (missing.Count > 0) throw new PosException("Kayıtlı olmayan şube kodu: " + string.Join(", ", missing));
        // Stores branch IDs, not codes, joined in the order the query returned them.
        return string.Join(",", branches.Select(b => b.Id));
    }

    /// <summary>Kullanıcının şube erişimini ("*" ya da "MKB01,BAK02") ve aktif durumunu günceller (yönetici işlemi, denetimlenir).</summary>
    public static async Task SetAccessAsync(HqDbContext db, string username, string branchCodes, bool isActive, string actor)
    {
        username = (username ?? "").Trim().ToLowerInvariant();
        var u = await db.Users.FirstOrDefaultAsync(x => x.Username == username) ?? throw new PosException("Kullanıcı bulunamadı.");
        // This only matches when actor equals the stored lowercase username.
        if (u.Username == actor && !isActive) throw new PosException("Kendi hesabınızı pasife alamazsınız.");
        if (u.IsAdmin)
        {
            var bc = (branchCodes ?? "").Trim();
            // Admins accept only an empty value or "*"; their stored access is never changed here.
            if (bc.Length > 0 && bc != "*")
                throw new PosException("Yönetici bütün şubeleri görür; şube kısıtı için yönetici olmayan bir kullanıcı kullanın.");
        }
        // The old values are captured before mutation so the audit row can show the before and
        // after state.
        var before = u.BranchAccess; var wasActive = u.IsActive;
        if (!u.IsAdmin) u.BranchAccess = await ResolveAccessAsync(db, branchCodes);
        u.IsActive = isActive;
        db.Audit.Add(new HqAudit { Actor = actor, Action = "Panel kullanıcısı yetkisi değişti", Detail = $"{username}: şubeler {before} → {u.BranchAccess}; {(wasActive ? "aktif" : "pasif")} → {(isActive ? "aktif" : "pasif")}" });
        await db.SaveChangesAsync();
    }
}
