namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Shell-Ausführung für Docker-Strategie-Schritte im Zielsystem — mit Echtzeit-Log-Zeilen über
/// <paramref name="logAppend"/> (Zeilenpräfix <paramref name="logPrefix"/>).
/// </summary>
internal delegate Task DockerShellDelegate(
    string command, string? shellPref, string? workingDirectory,
    int timeoutSeconds, string logPrefix, Action<string> logAppend, CancellationToken ct);
