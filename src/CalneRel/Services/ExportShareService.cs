using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using CalneRel.Core.Export;

namespace CalneRel.Services;

/// <summary>The result of an export action. <c>Saved</c> means the exact destination bytes were read back
/// and matched. Sharing is reported separately and can never imply that a file was saved.</summary>
public sealed class ExportResult
{
    /// <summary>
    /// True only after the written bytes were read back and matched; Shared is independent and a
    /// shared file still carries Saved from the verification, never from the share.
    /// </summary>
    public bool Saved { get; init; }
    public bool ContentVerified { get; init; }
    public string Location { get; init; } = "";
    public bool Shared { get; init; }
    public string Error { get; init; } = "";

    public static ExportResult Ok(string location, bool shared, bool contentVerified) =>
        new() { Saved = true, ContentVerified = contentVerified, Location = location, Shared = shared };

    /// <summary>
    /// Location is forced empty so a failed result can never point the caller at a partial or
    /// unverified file.
    /// </summary>
    public static ExportResult Fail(string error) => new() { Saved = false, ContentVerified = false, Location = "", Error = error };
}

/// <summary>
/// Writes a finished export somewhere the user can actually reach. This class persists bytes and
/// verifies them; it does not decide whether those bytes may leave.
/// </summary>
public static class ExportShareService
{
    public static async Task<ExportResult> SaveAsync(
        byte[] data,
        string fileName,
        ExportCategory category,
        string shareTitle,
        bool offerShare = true)
    {
        // Every path below uses only the sanitized name, so the Downloads, picked folder and cache
        // destinations all see the same file name.
        var safeName = ExportLocationPolicy.SanitizeFileName(fileName);

        if (OperatingSystem.IsWindows())
            return await SaveToWindowsFolderAsync(data, safeName, shareTitle);

        // Other platforms: a verified copy in the private cache, then optionally the share sheet.
        try
        {
            var cached = await WriteCacheCopyAsync(data, safeName);
            await VerifyFileAsync(cached, data);

            // Share is attempted only after verification succeeded; a share that fails or times
            // out still returns a saved, verified result.
            var shared = offerShare && await TryShareAsync(cached, shareTitle);
            return ExportResult.Ok(cached, shared, true);
        }
        catch (Exception ex)
        {
            // Any write, readback or verification failure lands here, so a cache file left behind
            // by a failed check is never reported as saved.
            return ExportResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Write to Downloads first; if that folder rejects the write, ask for a folder instead of
    /// pretending the file was saved.
    /// </summary>
    private static async Task<ExportResult> SaveToWindowsFolderAsync(byte[] data, string safeName, string shareTitle)
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try
        {
            return await WriteWindowsFileAsync(downloads, data, safeName, shareTitle);
        }
        catch (Exception downloadsError)
        {
            try
            {
                // The picker is only reached after Downloads threw, and a cancelled or empty pick
                // reports the original Downloads error rather than the picker's.
                var folder = await FolderPicker.Default.PickAsync(CancellationToken.None);
                if (!folder.IsSuccessful || string.IsNullOrWhiteSpace(folder.Folder.Path))
                    return ExportResult.Fail(downloadsError.Message);
                return await WriteWindowsFileAsync(folder.Folder.Path, data, safeName, shareTitle);
            }
            catch (Exception pickError)
            {
                // Both messages are kept because the user needs to know why Downloads failed as
                // well as why the fallback did.
                return ExportResult.Fail($"{downloadsError.Message} {pickError.Message}");
            }
        }
    }

    private static async Task<ExportResult> WriteWindowsFileAsync(
        string folder, byte[] data, string safeName, string shareTitle)
    {
        // Creating an existing folder is harmless, and this covers a Downloads folder that has not
        // been created yet.
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, safeName);
        // WriteThrough is the point of the verification: the bytes we read back must be the bytes the
        // destination file system settled, not a write still sitting in a buffer.
        await using (var output = new FileStream(
            dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024,
            FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await output.WriteAsync(data);
            await output.FlushAsync();
            // The async flush empties the stream's buffer; this call additionally asks the
            // operating system to commit it to the device before readback.
            output.Flush(flushToDisk: true);
        }

        // Readback is the hard gate, and it is completed before the destination path is ever returned.
        await VerifyFileAsync(dest, data);

        // Opening the file is polish, not a save result. A failure to open must never turn a verified
        // file into a reported failure.
        try
        {
            await Launcher.Default.OpenAsync(new OpenFileRequest(shareTitle, new ReadOnlyFile(dest)));
        }
        catch
        {
        }

        // Shared stays false on Windows because opening the file in another app is not sharing.
        return ExportResult.Ok(dest, false, true);
    }

    private static async Task<string> WriteCacheCopyAsync(byte[] data, string safeName)
    {
        var dest = Path.Combine(FileSystem.CacheDirectory, safeName);
        // The cache copy is overwritten in place without write-through; the readback in the caller
        // is the only check that it landed.
        await File.WriteAllBytesAsync(dest, data);
        return dest;
    }

    private static async Task VerifyFileAsync(string path, byte[] expected)
    {
        await using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (!await SavedContentVerifier.VerifyAsync(input, expected))
            throw new InvalidDataException("Saved export readback did not match the source bytes.");
    }

    private static async Task<bool> TryShareAsync(string path, string title)
    {
        try
        {
            var share = Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path),
            });

            // Never wait forever for a share sheet that may never complete.
            return await Task.WhenAny(share, Task.Delay(TimeSpan.FromSeconds(8))) == share;
        }
        catch
        {
            return false;
        }
    }
}
