namespace CalneRel.Core.Identity;

/// <summary>
/// A transport layer that unwraps on HTTP status alone could treat a <b>non-2xx</b> body as “accepted” or silently
/// drop a 200 whose envelope carries semantic failure. This policy fails closed.
/// </summary>
public static class PasswordResetAcceptancePolicy
{
    /// <summary>
    /// True only when the HTTP transport succeeded at a <b>2xx</b> status <i>and</i> the envelope is
    /// <c>accepted=true</c> with a non-empty <c>reset_id</c>. The caller must have already validated the envelope;
    /// that validation is not duplicated here.
    /// </summary>
    /// <param name="httpOk">True iff the HTTP status code was in 200..299.</param>
    /// <param name="accepted">Envelope <c>accepted</c> flag.</param>
    /// <param name="resetId">Envelope <c>reset_id</c>.</param>
    /// <param name="errorCode">Out: the stable error code when this returns false.</param>
    public static bool TryAccept(bool httpOk, bool accepted, string? resetId, out string? errorCode)
    {
        // Cleared first so the out value is null whenever the method returns true.
        errorCode = null;

        // Transport must succeed BEFORE any reset_id can be trusted. A non-2xx response with stray JSON looking
        // accepted is still a failure (invalid_request).
        if (!httpOk)
        {
            errorCode = "identity.invalid_request";
            return false;
        }

        // accepted=false and a blank reset_id share one code, so callers cannot tell them apart
        // from the code alone.
        if (!accepted || string.IsNullOrWhiteSpace(resetId))
        {
            errorCode = "identity.missing_reset_id";
            return false;
        }

        // Checks run in a fixed order: a non-2xx status reports invalid_request even when the body
        // also lacks a reset_id.
        return true;
    }
}
