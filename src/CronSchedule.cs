using NCrontab;

namespace BrinoRex.WelroTor.Engine;

/// <summary>
/// NCrontab-based schedule helper for trigger cron expressions. Supports 5-field
/// (minute resolution) expressions.
/// </summary>
internal static class CronSchedule
{
	/// <summary>
	/// Returns the next occurrence strictly after <paramref name="after"/>, or false for
	/// an invalid expression or one with no future occurrence (e.g. impossible dates).
	/// </summary>
	internal static bool TryGetNextOccurrence(string expression, DateTimeOffset after, out DateTimeOffset next)
	{
		next = default;
		if (string.IsNullOrWhiteSpace(expression))
		{
			return false;
		}

		var schedule = CrontabSchedule.TryParse(expression.Trim());
		if (schedule is null)
		{
			return false;
		}

		// The schedule is searched in UTC, so 10:00 at +02:00 is searched from 08:00 UTC.
		var afterUtc = after.UtcDateTime;
		DateTime occurrence;
		try
		{
			occurrence = schedule.GetNextOccurrence(afterUtc);
		}
		catch (Exception)
		{
			// Expressions with no future occurrence (impossible dates, exhausted range).
			return false;
		}

		// Enforces the strictly-later contract whatever the library returns. An expression with
		// no future occurrence comes back as DateTime.MaxValue, the end of the search, not thrown.
		if (occurrence <= afterUtc || occurrence == DateTime.MaxValue)
		{
			return false;
		}

		// Marking the value Utc makes the DateTimeOffset constructor use offset zero, not the
		// machine's local offset.
		next = new DateTimeOffset(DateTime.SpecifyKind(occurrence, DateTimeKind.Utc));
		return true;
	}

	internal static bool IsValid(string expression) =>
		!string.IsNullOrWhiteSpace(expression) && CrontabSchedule.TryParse(expression.Trim()) != null;
}
