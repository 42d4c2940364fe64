/*
 * An immutable titled report made of header lines, table sections and a footer.
 */
namespace CalleLix.Application;

public sealed record ReportDocument(
    string Title,
    string SubTitle,
    IReadOnlyList<string> HeaderLines,
    IReadOnlyList<ReportTable> Sections,
    string Footer);
