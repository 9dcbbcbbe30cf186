#nullable enable
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using CalneRel.Core.Control;
using CalneRel.Services.Updates;

namespace CalneRel.Services.Control;

/// <summary>
/// The bounded facts of a check-in: installed version and build, platform, OS version,
/// architecture and the build's hash and channel (assembly metadata). Blank facts are left blank;
/// <see cref="ControlCanonical.Normalize"/> turns them into <c>unknown</c>.
/// </summary>
public sealed class DeviceCheckinFactsProvider : IDeviceCheckinFactsProvider
{
    public Task<DeviceCheckinFacts> GatherAsync(CancellationToken ct = default)
    {
        var installed = InstalledBuildReader.Current();
        return Task.FromResult(new DeviceCheckinFacts
        {
            AppVersion = installed.VersionDisplay ?? "",
            AppBuild = installed.BuildNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
            Platform = installed.Platform ?? "",
            OsVersion = SafeGet(() => DeviceInfo.Current.VersionString),
            Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            BuildHash = AsmMeta("TelradorBuildHash"),
            ReleaseChannel = AsmMeta("TelradorBuildChannel"),
        });
    }

    private static string SafeGet(Func<string?> read)
    {
        try { return read() ?? ""; }
        catch { return ""; }
    }

    private static string AsmMeta(string key)
    {
        foreach (var a in typeof(DeviceCheckinFactsProvider).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(a.Key, key, StringComparison.Ordinal))
                return a.Value ?? "";
        }
        return "";
    }
}
