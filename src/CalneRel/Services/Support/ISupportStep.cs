/*
 * A disposable step handle that reports success, failure with an optional fingerprint, or refusal.
 */
namespace CalneRel.Services.Support;

public interface ISupportStep : IDisposable
{
    void Ok(string? code = null);

    void Fail(string? code = null, string? fingerprint = null);

    void Refused(string? code = null);
}
