namespace CalneRel.Services.Connector;

/// <summary>
/// Résultat de l'impression locale (imprimante ou PDF).
/// </summary>
public sealed record ConnectorPrintResult(bool Printed, byte[]? PdfArtifact);
