namespace MelvaTo.Services;

// SHELL: to be written (calendar issue).
public sealed record CalendarWindow(DateTimeOffset Start, DateTimeOffset End);

public static class CalendarWindowMerger
{
    public static List<CalendarWindow> Merge(IEnumerable<CalendarEvent> events, TimeSpan buffer) => throw new NotImplementedException();
}
