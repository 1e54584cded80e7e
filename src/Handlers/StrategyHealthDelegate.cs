namespace BrinoRex.WelroTor.Engine.Handlers;

/// <summary>
/// Prüft das <em>physische</em> Ergebnis eines Strategie-Schritts anhand der Assertions in
/// <paramref name="assertionsJson"/> und liefert das Ergebnis samt optionalem Detail.
/// </summary>
internal delegate Task<(bool ok, string? detail)> StrategyHealthDelegate(string assertionsJson, CancellationToken ct);
