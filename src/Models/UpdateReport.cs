namespace Catomania.Models;

/// <summary>Result of a manual update check, describing what to tell the user.</summary>
/// <param name="Kind">Outcome of the check.</param>
/// <param name="Message">Human-readable text suitable for a notification body.</param>
public sealed record UpdateReport(UpdateReportKind Kind, string Message);
