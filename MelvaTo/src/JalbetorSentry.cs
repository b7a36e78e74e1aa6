using Microsoft.UI.Xaml;
using Sentry;
using Sentry.Protocol;

namespace MelvaTo;

/// <summary>
/// Crash reports and the Settings page's bug reports both go to the app's Sentry project.
/// </summary>
public static class JalbetorSentry
{
    private const string Dsn = "YOUR_SENTRY_DSN";

    /// <summary>
    /// Runs before any window exists, so a crash during start-up is reported too. Sentry catches
    /// unhandled exceptions of other threads and unobserved tasks by itself; WinUI hands UI-thread
    /// exceptions to Application.UnhandledException instead, so that one is reported here before
    /// the process ends.
    /// </summary>
    public static void Initialize()
    {
        // Sentry refuses the shipped placeholder (not a URL) by throwing; reporting simply stays
        // off until a real DSN is filled in.
        if (!Uri.IsWellFormedUriString(Dsn, UriKind.Absolute))
            return;

        SentrySdk.Init(options =>
        {
            options.Dsn = Dsn;
            // One user per process: the desktop-app mode, with one scope shared by all threads.
            options.IsGlobalModeEnabled = true;
        });

        Application.Current.UnhandledException += (_, e) =>
        {
            e.Exception.Data[Mechanism.HandledKey] = false;
            e.Exception.Data[Mechanism.MechanismKey] = "Application.UnhandledException";
            SentrySdk.CaptureException(e.Exception);
            // The process is about to end, so the queued report is sent now.
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
        };
    }

    /// <summary>
    /// Throws when Sentry did not take the report (for example while reporting is off), so the
    /// caller can tell the user it was not sent.
    /// </summary>
    public static void SubmitFeedback(string message, string? email)
    {
        SentrySdk.CaptureFeedback(new SentryFeedback(message, email), out var result);
        if (result != CaptureFeedbackResult.Success)
            throw new InvalidOperationException($"The bug report was not sent: {result}.");
    }
}
