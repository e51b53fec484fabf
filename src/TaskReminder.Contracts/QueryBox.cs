/*
 * Chooses between the two query lists, Mine and Inbox; Mine is zero.
 */
namespace TaskReminder.Contracts;

public enum QueryBox
{
    Mine,
    Inbox
}
