namespace MelvaTo.Services;

/// <summary>
/// Whether an emergency exit was used, or refused because this month's exits are used up.
/// </summary>
public enum EmergencyExitResult
{
    Granted,
    QuotaExhausted
}
