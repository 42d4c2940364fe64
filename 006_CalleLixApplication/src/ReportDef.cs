/*
 * Immutable record describing a report: key, name, group, period use, optional module.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record ReportDef(string Key, string Name, string Group, bool UsesPeriod, string? Module = null);
