/*
 * Declares label-template management, the product rows fed to printing, and a log of each print
 * run.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Etiket şablonları ve etiket baskı kaydı.</summary>
public interface ILabelService
{
    Task<List<LabelTemplate>> TemplatesAsync(bool includeArchived = false);
    Task<LabelTemplate?> GetAsync(Guid id);
    Task<LabelTemplate> SaveAsync(LabelTemplate t, LabelDesign d, Guid? userId);
    Task<LabelTemplate> DuplicateAsync(Guid id, string newName, Guid? userId);
    Task RenameAsync(Guid id, string name, Guid? userId);
    Task ArchiveAsync(Guid id, Guid? userId);
    Task SetDefaultAsync(Guid id, Guid? userId);
    Task<List<LabelProductRow>> ProductsForPrintAsync(List<Guid> ids);
    /// <summary>
    /// Records one print run: template and printer names, product and label counts, whether it was
    /// sent, and a message.
    /// </summary>
    Task LogPrintAsync(Guid? userId, string template, string printer, int products, int labels, bool sent, string message);
}
