using CalneRel.Models.Database;

namespace CalneRel.Services.Connector;

/// <summary>Résultat d'un upsert dans l'outbox : ligne concernée et indicateur de modification.</summary>
public sealed record ResultOutboxUpsert(IntegrationResultOutbox Row, bool Changed);
