using System.Net;
using System.Text;

namespace MelvaTo.Services;

/// <summary>
/// Catches the browser's redirect back from an OAuth consent page. The installed-app flow sends
/// the code to http://localhost:{port}{path}, so the app listens there for exactly one request
/// and stops listening at once, leaving the port free for the next connect (every flow shares one
/// port and differs only by path).
/// </summary>
public static class LoopbackOAuthServer
{
    private const string ClosePage =
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>MelvaTo</title></head>" +
        "<body><p>You can close this window and return to MelvaTo.</p></body></html>";

    /// <summary>
    /// Returns the redirect's query parameters (code, state, or error), or null when no redirect
    /// came within <paramref name="timeoutMs"/>, e.g. because the user closed the consent page.
    /// The listener is started before the first await, so a caller may open the browser right
    /// after calling this. Throws HttpListenerException when the port is taken.
    /// </summary>
    public static async Task<Dictionary<string, string>?> AwaitRedirectAsync(int port, string path, int timeoutMs)
    {
        using var listener = new HttpListener();
        // Prefixes must end in '/'; a request for the path without it still matches.
        listener.Prefixes.Add($"http://localhost:{port}{path.TrimEnd('/')}/");
        listener.Start();

        var contextTask = listener.GetContextAsync();
        if (await Task.WhenAny(contextTask, Task.Delay(timeoutMs)) != contextTask)
        {
            listener.Stop();
            // Stopping fails the pending wait; observing it keeps it from surfacing later.
            _ = contextTask.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
            return null;
        }

        var context = await contextTask;
        var query = new Dictionary<string, string>();
        foreach (var key in context.Request.QueryString.AllKeys)
        {
            if (key != null) query[key] = context.Request.QueryString[key] ?? "";
        }

        var page = Encoding.UTF8.GetBytes(ClosePage);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();
        return query;
    }
}
