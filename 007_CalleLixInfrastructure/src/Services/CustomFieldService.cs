/*
 * Manages definitions of extra product fields and the values products hold for them, with each
 * public method opening its own short-lived context from the factory. Definition changes are
 * checked by CustomFieldRules, gated by the ChangePrice permission and written together with an
 * audit entry. Values are normalized per field type, then inserted, updated or removed in a single
 * save. Reads return untracked rows ordered by SortOrder and then Label, and View maps them to
 * read models with parsed options. ApplyPresetAsync routes preset inputs through DefineAsync.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class CustomFieldService : ICustomFieldService
{
    private readonly IDbContextFactory<PosDbContext> _dbf;
    public CustomFieldService(IDbContextFactory<PosDbContext> f) => _dbf = f;

    private static CustomFieldView View(CustomFieldDef d) => new(d.Id, d.Key, d.Label, d.Type,
        CustomFieldRules.OptionsFromJson(d.OptionsJson), d.Unit, d.IsActive, d.SortOrder);

    public async Task<IReadOnlyList<CustomFieldView>> ListAsync(bool includeInactive = false)
    {
        await using var db = _dbf.CreateDbContext();
        var q = db.CustomFieldDefs.AsNoTracking();
        // Inactive definitions are hidden unless the caller asks for them.
        if (!includeInactive) q = q.Where(x => x.IsActive);
        var rows = await q.OrderBy(x => x.SortOrder).ThenBy(x => x.Label).ToListAsync();
        return rows.Select(View).ToList();
    }

    public async Task<CustomFieldView> DefineAsync(CustomFieldInput i, Guid? userId)
    {
        // Input is validated before any database access, so invalid input fails without opening a
        // context.
        var problem = CustomFieldRules.ValidateDefinition(i);
        if (problem != null) throw new PosException(problem);

        await using var db = _dbf.CreateDbContext();
        await Authz.RequireAsync(db, userId, Permission.ChangePrice, "Ek alan tanımlama");

        // The cap of 40 counts inactive definitions too, so deactivating a field frees no slot.
        if (await db.CustomFieldDefs.CountAsync() >= 40)
            throw new PosException($"En çok {40} ek alan tanımlanabilir.");
        // Keys must be unique across all rows, but labels only clash with active fields, so a
        // deactivated field's label can be reused.
        if (await db.CustomFieldDefs.AnyAsync(x => x.Key == i.Key))
            throw new PosException("Bu anahtarla bir alan zaten var.");
        if (await db.CustomFieldDefs.AnyAsync(x => x.Label == i.Label.Trim() && x.IsActive))
            throw new PosException("Bu adla bir alan zaten var.");

        var def = new CustomFieldDef
        {
            Key = i.Key,
            Label = i.Label.Trim(),
            Type = i.Type,
            Unit = string.IsNullOrWhiteSpace(i.Unit) ? null : i.Unit.Trim(),
            OptionsJson = i.Type == CustomFieldType.Choice
                ? CustomFieldRules.OptionsToJson(CustomFieldRules.CleanOptions(i.Options)) : null,
            SortOrder = (await db.CustomFieldDefs.MaxAsync(x => (int?)x.SortOrder) ?? 0) + 10
        };
        db.CustomFieldDefs.Add(def);
        db.AuditLogs.Add(new AuditLog { UserId = userId,
            Action = "Ek ürün alanı tanımlandı", Detail = $"{def.Label} ({def.Type})" });
        // The definition and its audit row are committed in one SaveChanges.
        await db.SaveChangesAsync();
        return View(def);
    }

    public async Task<CustomFieldView> UpdateAsync(Guid id, string label, string? unit,
        IReadOnlyList<string>? options, bool active, Guid? userId)
    {
        await using var db = _dbf.CreateDbContext();
        await Authz.RequireAsync(db, userId, Permission.ChangePrice, "Ek alan güncelleme");
        var def = await db.CustomFieldDefs.FindAsync(id) ?? throw new PosException("Alan bulunamadı.");

        // Key and Type cannot change, so validation rebuilds the input from the stored values, and
        // options are passed only for Choice fields.
        var problem = CustomFieldRules.ValidateDefinition(new CustomFieldInput(
            def.Key, label, def.Type, def.Type == CustomFieldType.Choice ? options : null, unit));
        if (problem != null) throw new PosException(problem);
        // The field itself is excluded so it can keep its own label.
        if (await db.CustomFieldDefs.AnyAsync(x => x.Id != id && x.IsActive && x.Label == label.Trim()))
            throw new PosException("Bu adla bir alan zaten var.");

        def.Label = label.Trim();
        def.Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
        def.IsActive = active;
        if (def.Type == CustomFieldType.Choice)
            def.OptionsJson = CustomFieldRules.OptionsToJson(CustomFieldRules.CleanOptions(options));

        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Ek ürün alanı güncellendi",
            Detail = def.Label + (active ? "" : " (pasif)") });
        await db.SaveChangesAsync();
        return View(def);
    }

    public async Task<int> ApplyPresetAsync(string? profileCode, Guid? userId)
    {
        var added = 0;
        foreach (var field in FieldPresets.For(profileCode))
        {
            // This context only serves the pre-check, and DefineAsync opens its own.
            await using var db = _dbf.CreateDbContext();
            // Presets whose key already exists or whose label matches an active field are skipped
            // without counting.
            if (await db.CustomFieldDefs.AnyAsync(x => x.Key == field.Key
                    || (x.Label == field.Label && x.IsActive))) continue;
            // A PosException from DefineAsync, such as the 40-field cap or a missing permission,
            // skips that preset and the loop continues; only successful definitions add to the
            // returned count.
            try { await DefineAsync(field, userId); added++; }
            catch (PosException) { }
        }
        return added;
    }

    public async Task SetValuesAsync(Guid productId, IReadOnlyDictionary<Guid, string?> values, Guid? userId)
    {
        await using var db = _dbf.CreateDbContext();
        await Authz.RequireAsync(db, userId, Permission.ChangePrice, "Ürün ek alanı değiştirme");
        if (!await db.Products.AnyAsync(p => p.Id == productId))
            throw new PosException("Ürün bulunamadı.");

        var ids = values.Keys.ToList();
        var defs = await db.CustomFieldDefs.Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id);

        var norm = new Dictionary<Guid, string?>();
        foreach (var (fid, raw) in values)
        {
            // One unknown or inactive field aborts the whole call before anything is written.
            if (!defs.TryGetValue(fid, out var def)) throw new PosException("Bilinmeyen ek alan.");
            if (!def.IsActive) throw new PosException($"“{def.Label}” alanı pasif.");
            var (ok, value, error) = CustomFieldRules.Normalize(
                def.Type, raw, CustomFieldRules.OptionsFromJson(def.OptionsJson));
            if (!ok) throw new PosException($"“{def.Label}”: {error}");
            // Normalize returning null for a field means its stored value is cleared below.
            norm[fid] = value;
        }

        var existing = await db.CustomFieldValues
            .Where(v => v.ProductId == productId && ids.Contains(v.FieldId)).ToListAsync();
        foreach (var (fid, value) in norm)
        {
            var row = existing.FirstOrDefault(v => v.FieldId == fid);
            // Null deletes any existing row, a value with no row inserts one, and otherwise the
            // row is updated, so each product keeps at most one row per field.
            if (value == null)
            {
                if (row != null) db.CustomFieldValues.Remove(row);
            }
            else if (row == null)
                db.CustomFieldValues.Add(new CustomFieldValue { ProductId = productId, FieldId = fid, Value = value });
            else
                row.Value = value;
        }
        await db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<CustomFieldValueView>> ValuesAsync(Guid productId)
    {
        await using var db = _dbf.CreateDbContext();
        var defs = await db.CustomFieldDefs.AsNoTracking().Where(x => x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Label).ToListAsync();
        // The dictionary relies on that one-row-per-field rule kept by SetValuesAsync.
        var vals = await db.CustomFieldValues.AsNoTracking().Where(v => v.ProductId == productId)
            .ToDictionaryAsync(v => v.FieldId, v => v.Value);
        return defs.Select(d =>
        {
            // Every active definition yields an entry, with a null value when the product has
            // none, while values stored for inactive fields are left out.
            var value = vals.GetValueOrDefault(d.Id);
            return new CustomFieldValueView(View(d), value,
                CustomFieldRules.Display(d.Type, value, d.Unit));
        }).ToList();
    }
}
