/*
 * States of a query, Open, Answered and Resolved; Open is the zero default.
 */
namespace TaskReminder.Contracts;

public enum QueryStatus
{
    Open,
    Answered,
    Resolved
}
