/*
 * Checks ArtifactUrlPolicy built from a release origin. A URL passes only with https, the same
 * host and port, no user info, and a path under the base path.
 */
using CalneRel.Core.Updates;

namespace CalneRel.Tests.Updates;

public sealed class ArtifactUrlPolicyTests
{
    /// <summary>
    /// The base path has no trailing slash, so the "/releases-old" case tests that a matching text
    /// prefix alone is not enough.
    /// </summary>
    private static readonly ArtifactUrlPolicy Policy = ArtifactUrlPolicy.ForOrigin("https://127.0.0.1:48443/releases");

    [Theory]
    [InlineData("https://127.0.0.2:48443/releases/stable/windows/a.exe")] // another host
    [InlineData("https://127.0.0.1:48444/releases/stable/windows/a.exe")] // another port
    [InlineData("http://127.0.0.1:48443/releases/stable/windows/a.exe")] // not https
    [InlineData("https://127.0.0.1:48443/other/a.exe")] // outside the base path
    [InlineData("https://127.0.0.1:48443/releases-old/a.exe")] // a sibling sharing the base's prefix
    [InlineData("https://user@127.0.0.1:48443/releases/stable/windows/a.exe")] // user info
    public void A_url_off_the_release_origin_is_refused(string url)
    {
        Assert.False(Policy.IsAcceptable(url));
    }

    [Fact]
    public void An_https_url_under_the_release_origin_is_accepted()
    {
        Assert.True(Policy.IsAcceptable("https://127.0.0.1:48443/releases/stable/windows/MimeNia-99.0.0-990-windows.exe"));
    }
}
