namespace Catomania.Models;

/// <summary>Outcome of an update check.</summary>
public enum UpdateReportKind
{
    UpToDate,
    NoReleases,
    NotInstalled,
    Updating,
    Error,
}
