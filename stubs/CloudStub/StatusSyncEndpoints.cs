namespace CloudStub;

// PLACEHOLDER: filled in by its issue.
public static class StatusSyncEndpoints
{
    public static void Map(WebApplication app, CloudState state)
    {
    }
}
