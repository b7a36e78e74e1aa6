namespace MelvaTo.Services;

/// <summary>A stretch of time covered by one or more meetings.</summary>
public sealed record CalendarWindow(DateTimeOffset Start, DateTimeOffset End);

/// <summary>
/// Turns meetings into the stretches one calendar session should cover, so back-to-back or
/// overlapping meetings give one session instead of a session that ends just before the next
/// meeting's buffer begins.
/// </summary>
public static class CalendarWindowMerger
{
    /// <summary>
    /// Joins events that overlap or whose gap is no longer than <paramref name="buffer"/> (the
    /// next one's buffered start falls inside the current window). The buffer is not taken off
    /// the starts here; the poll applies it when it matches "now" against a window.
    /// </summary>
    public static List<CalendarWindow> Merge(IEnumerable<CalendarEvent> events, TimeSpan buffer)
    {
        var windows = new List<CalendarWindow>();
        foreach (var e in events.OrderBy(e => e.Start))
        {
            var last = windows.Count > 0 ? windows[^1] : null;
            if (last != null && e.Start - buffer <= last.End)
            {
                // A meeting inside a longer one must not cut the window short.
                if (e.End > last.End) windows[^1] = last with { End = e.End };
            }
            else
            {
                windows.Add(new CalendarWindow(e.Start, e.End));
            }
        }
        return windows;
    }
}
