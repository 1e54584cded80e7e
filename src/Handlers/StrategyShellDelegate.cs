namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Shell-Ausführung für Strategie-Schritte im Zielsystem — mit Echtzeit-Log-Zeilen über
/// <paramref name="logAppend"/> (Zeilenpräfix <paramref name="logPrefix"/>).
/// </summary>
internal delegate Task StrategyShellDelegate(
    string command, string? shellPref, string? workingDirectory,
    int timeoutSeconds, string logPrefix, Action<string> logAppend, CancellationToken ct);
