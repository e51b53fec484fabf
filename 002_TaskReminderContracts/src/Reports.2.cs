/*
 * Output formats and status filters used when requesting reports.
 */
namespace TaskReminder.Contracts;

public enum ReportFormat
{
    Pdf,
    Excel
}

public enum ReportStatusFilter
{
    /// <summary>
    /// All has the value zero, so it is the default filter.
    /// </summary>
    All,
    Open,
    Completed,
    Overdue,         // past its expected finish (due date/time) and still not completed
    CompletedLate    // completed after its expected finish (due date/time)
}
