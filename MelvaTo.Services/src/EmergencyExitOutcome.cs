namespace MelvaTo.Services;

/// <summary>
/// Resultado completo de tentar usar a saída de emergência, incluindo contagem atualizada de
/// usos no mês e quantas ainda restam.
/// </summary>
public sealed record EmergencyExitOutcome(
    EmergencyExitResult Result,
    int ExitsUsedThisMonth,
    int ExitsRemaining);
