/*
 * Recurrence kinds for a schedule; Daily is zero, Error last.
 */
namespace QuaviZa
{
    public enum RecurrencePatternMode
    {
        Daily = 0,
        Weekly,
        Monthly,
        Yearly,
        Error
    }
}
