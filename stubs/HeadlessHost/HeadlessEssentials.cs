// Stand-in for MAUI's platform Essentials that talk to the OS shell (network state, app info, clipboard,
// share sheet, launcher, file picker, mail app) on a machine with no screen: plain answers, and the
// requests that would open a host program are only recorded so a test can look at them.
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace CalneRel.HeadlessHost;

/// <summary>Always online (Internet over Ethernet); never raises ConnectivityChanged.</summary>
internal sealed class HeadlessConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.Ethernet };

    public NetworkAccess NetworkAccess => NetworkAccess.Internet;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged
    {
        add { }
        remove { }
    }
}

/// <summary>App name and version as given to <see cref="HeadlessPlatform.Install(string, Version)"/>.</summary>
internal sealed class HeadlessAppInfo : IAppInfo
{
    public HeadlessAppInfo(string name, Version version)
    {
        Name = name;
        Version = version;
    }

    public string PackageName => Name;

    public string Name { get; }

    public Version Version { get; }

    // major.minor.build, as the Windows head shows it; the fourth part is the build string.
    public string VersionString => $"{Version.Major}.{Version.Minor}.{Math.Max(Version.Build, 0)}";

    public string BuildString => Math.Max(Version.Revision, 0).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public void ShowSettingsUI() { }

    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>An in-memory clipboard for this process.</summary>
public sealed class HeadlessClipboard : IClipboard
{
    private volatile string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>No share sheet: the last request is recorded and the share answers done at once.</summary>
public sealed class HeadlessShare : IShare
{
    /// <summary>The last ShareTextRequest, ShareFileRequest or ShareMultipleFilesRequest, or null.</summary>
    public object? LastRequest { get; private set; }

    public Task RequestAsync(ShareTextRequest request) => Record(request);

    public Task RequestAsync(ShareFileRequest request) => Record(request);

    public Task RequestAsync(ShareMultipleFilesRequest request) => Record(request);

    private Task Record(object request)
    {
        ArgumentNullException.ThrowIfNull(request);
        LastRequest = request;
        return Task.CompletedTask;
    }
}

/// <summary>No program to open anything with: nothing can be opened; open requests are recorded.</summary>
public sealed class HeadlessLauncher : ILauncher
{
    /// <summary>The last Uri or OpenFileRequest asked to open, or null.</summary>
    public object? LastRequest { get; private set; }

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(false);

    public Task<bool> OpenAsync(Uri uri) => Record(uri);

    public Task<bool> OpenAsync(OpenFileRequest request) => Record(request);

    public Task<bool> TryOpenAsync(Uri uri) => Record(uri);

    private Task<bool> Record(object request)
    {
        ArgumentNullException.ThrowIfNull(request);
        LastRequest = request;
        return Task.FromResult(false);
    }
}

/// <summary>No picker dialog: a pick returns the file set in <see cref="NextFile"/> (once), else null (cancelled).</summary>
public sealed class HeadlessFilePicker : IFilePicker
{
    /// <summary>Full path of the file the next pick returns; cleared by that pick.</summary>
    public string? NextFile { get; set; }

    /// <summary>The options of the last pick, or null.</summary>
    public PickOptions? LastOptions { get; private set; }

    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        LastOptions = options;
        var path = NextFile;
        NextFile = null;
        return Task.FromResult(path is null ? null : PickedFile.Create(path));
    }

    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null)
    {
        var file = await PickAsync(options);
        return file is null ? Array.Empty<FileResult>() : new[] { file };
    }
}

/// <summary>No mail app: compose is accepted and the message recorded.</summary>
public sealed class HeadlessEmail : IEmail
{
    /// <summary>The last message handed to the mail app, or null.</summary>
    public EmailMessage? LastMessage { get; private set; }

    public bool IsComposeSupported => true;

    public Task ComposeAsync(EmailMessage? message)
    {
        LastMessage = message ?? new EmailMessage();
        return Task.CompletedTask;
    }
}

/// <summary>
/// A FileResult whose OpenReadAsync reads the file from disk. MAUI reads picked files through an internal
/// virtual method that only its own platform builds override (on plain net10.0 it throws), so the override
/// is emitted at run time in an assembly allowed to see MAUI's internals (IgnoresAccessChecksTo).
/// </summary>
internal static class PickedFile
{
    private static readonly Lazy<ConstructorInfo> Ctor = new(Emit);

    public static FileResult Create(string fullPath)
    {
        var file = (FileResult)Ctor.Value.Invoke(new object[] { fullPath });
        // ContentType would otherwise ask the platform (and throw); no caller here reads it.
        file.ContentType = "application/octet-stream";
        return file;
    }

    public static Task<Stream> OpenRead(string fullPath) => Task.FromResult<Stream>(File.OpenRead(fullPath));

    private static ConstructorInfo Emit()
    {
        var essentials = typeof(FileBase).Assembly.GetName().Name!;
        var self = typeof(PickedFile).Assembly.GetName().Name!;
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("CalneRel.HeadlessHost.PickedFiles"), AssemblyBuilderAccess.Run);
        var attributeCtor = typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) })!;
        assembly.SetCustomAttribute(new CustomAttributeBuilder(attributeCtor, new object[] { essentials }));
        assembly.SetCustomAttribute(new CustomAttributeBuilder(attributeCtor, new object[] { self }));
        var module = assembly.DefineDynamicModule("PickedFiles");
        var type = module.DefineType("HeadlessPickedFileResult", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));

        var baseCtor = typeof(FileResult).GetConstructor(new[] { typeof(string) })!;
        var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) });
        var il = ctor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, baseCtor);
        il.Emit(OpCodes.Ret);

        var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(nameof(FileBase), "PlatformOpenReadAsync");
        var open = type.DefineMethod(baseOpen.Name,
            MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
            typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
        il.Emit(OpCodes.Call, typeof(PickedFile).GetMethod(nameof(OpenRead))!);
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, baseOpen);

        return type.CreateType().GetConstructor(new[] { typeof(string) })!;
    }
}

/// <summary>
/// FilePickerFileType's platform file types (Images, Png, Jpeg, Videos, Pdf). MAUI fills them from private
/// static methods that only its platform builds implement (on plain net10.0 they throw, and the first read of
/// any of them fails the whole type), so <see cref="Install"/> patches those methods, as a platform supplies them.
/// </summary>
internal static class HeadlessFileTypes
{
    private static readonly Dictionary<string, string[]> Extensions = new()
    {
        ["PlatformImageFileType"] = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" },
        ["PlatformPngFileType"] = new[] { ".png" },
        ["PlatformJpegFileType"] = new[] { ".jpg", ".jpeg" },
        ["PlatformVideoFileType"] = new[] { ".mp4", ".mov", ".avi", ".wmv", ".mkv", ".webm" },
        ["PlatformPdfFileType"] = new[] { ".pdf" },
    };

    public static void Install()
    {
        var harmony = new HarmonyLib.Harmony("CalneRel.HeadlessHost.FileTypes");
        var prefix = new HarmonyLib.HarmonyMethod(typeof(HeadlessFileTypes).GetMethod(nameof(Supply), BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var name in Extensions.Keys)
        {
            var method = typeof(FilePickerFileType).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(FilePickerFileType).FullName, name);
            harmony.Patch(method, prefix);
        }
    }

    private static bool Supply(MethodBase __originalMethod, ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DeviceInfo.Current.Platform] = Extensions[__originalMethod.Name],
        });
        return false;
    }
}
