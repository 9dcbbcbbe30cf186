namespace CalneRel.Core.Updates;

/// <summary>
/// Decides whether an artifact url from a manifest may be used at all.
/// <para>
/// This is a signed string at the end of a trust chain and a string is not a
/// destination. The check therefore happens when the manifest is read and again
/// when the client connects, and <i>only</i> a url that passes both is ever
/// requested. The policy is injected so the core reasons about channels and
/// shapes without knowing whose releases it will one day point at.
/// </para>
/// <para>
/// No answer means the verifier must treat the manifest as untrusted. Failing open
/// here would turn a compromised mirror into the ability to send the client
/// anywhere on the internet.
/// </para>
/// </summary>
public interface IArtifactUrlPolicy
{
    /// <summary>Whether <paramref name="url"/> is a release location this client may fetch from.</summary>
    bool IsAcceptable(string url);
}
