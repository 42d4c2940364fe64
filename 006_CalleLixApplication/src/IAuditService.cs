/*
 * Runs an AuditQuery for a SessionUser and returns either rows or a ReportTable.
 */
namespace CalleLix.Application;

public interface IAuditService
{
    Task<List<AuditRow>> QueryAsync(AuditQuery q, SessionUser by);
    Task<ReportTable> ReportAsync(AuditQuery q, SessionUser by);
}
