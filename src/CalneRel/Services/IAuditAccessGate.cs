/*
 * An audit access gate opens a session from a purpose form and returns a nullable id, which
 * EndSessionAsync takes back along with a reason. A verifier checks archive manifests and legacy
 * blocks.
 */
namespace CalneRel.Services;

public interface IAuditAccessGate
{
    Task<int?> BeginSessionAsync(AuditorPurposeForm form);
    Task EndSessionAsync(int sessionId, string reason);
}

public interface IAuditArchiveVerifier
{
    bool VerifyManifest(string databaseInstanceId, string manifestHeadHash, long floorSeq, string floorHash, string legacySeal);
    bool ContainsLegacyBlock(string databaseInstanceId, string manifestHeadHash, string legacySeal);
}
