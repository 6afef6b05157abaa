/*
 * Downloads an installer into a ".part" file, checks its length and SHA-256 against the update
 * record, renames it to a versioned ".msi", and only then runs the Authenticode check. A failure
 * at any step deletes the file it left behind. Network, IO and timeout failures that the caller
 * did not cancel become one user-facing download message, and every other exception is rethrown
 * after cleanup.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Belvafen.Agent.Core.Backend;

namespace Belvafen.Agent.Core.Update;

public sealed class UpdateException : Exception
{
    public UpdateException(string message, string? detail = null) : base(message)
        => Detail = detail;

    /// Admin-facing detail for the audit log (a signature code, next to the
    /// checksums the helper records). The message is the user's sentence.
    public string? Detail { get; }
}

/// Downloads and verifies an update before anything may install it.
public sealed partial class UpdateDownloader(BackendClient backend, IInstallerSignatureCheck signature)
{
    /// Returns the path of a verified installer. Deletes a partial or
    /// unverified file rather than leaving it in the cache.
    public async Task<string> DownloadAsync(
        AgentUpdate update, string deviceToken, string directory, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(update.DownloadUrl) || string.IsNullOrWhiteSpace(update.Sha256))
        {
            throw new UpdateException("Your company hasn't published an installer for this update yet. Ask your admin.");
        }

        // The version becomes part of the file name, so only 2–4 dot-separated digit groups pass:
        // "3.2.1" is accepted, while "3" or "1.0/../x" are rejected before any path is built.
        if (!SafeVersion().IsMatch(update.Version))
        {
            throw new UpdateException("This update's version number isn't valid.");
        }

        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, $"BelvafenAgent-{update.Version}.msi");
        // The unverified bytes never sit under the final name; the rename happens only after
        // VerifyAsync passes.
        var partial = target + ".part";

        try
        {
            // FileMode.Create truncates a ".part" left by an earlier attempt. The using block
            // closes the stream before VerifyAsync reopens the file for hashing.
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await backend.DownloadAsync(update.DownloadUrl, deviceToken, file, ct);
            }

            await VerifyAsync(partial, update, ct);
            File.Move(partial, target, overwrite: true);
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            TryDelete(partial);
            throw new UpdateException("Couldn't download the update. Check the internet connection and try again.");
        }
        catch
        {
            TryDelete(partial);
            throw;
        }

        // Signature before anything runs it — never inside the catch above.
        try
        {
            // This call sits outside the try above, so its UpdateException keeps its own message
            // and detail instead of becoming the download message.
            signature.Verify(target);
        }
        catch
        {
            TryDelete(target);
            throw;
        }
        return target;
    }

    private static async Task VerifyAsync(string path, AgentUpdate update, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // Size is optional; when it is null, only the hash decides.
        if (update.Size is { } expectedSize && expectedSize != info.Length)
        {
            throw new UpdateException("The update didn't download completely. Please try again.");
        }

        await using var file = File.OpenRead(path);
        var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
        // The expected hash is trimmed and compared ignoring case, so an upper-case value or one
        // with a trailing newline still matches the lower-case hex.
        if (!string.Equals(hash, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateException("The downloaded update didn't pass Belvafen's safety check, so it wasn't installed.");
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    [GeneratedRegex(@"^\d+(\.\d+){1,3}$")]
    private static partial Regex SafeVersion();
}
