/*
 * Carries whether to show a reminder, its text, and two optional last timestamps.
 */
namespace CalleLix.Application;

public sealed record ReminderStatus(bool Show, string Text, DateTime? LastExternalUtc, DateTime? LastLocalUtc);
