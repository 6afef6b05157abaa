using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// The rules of chat file sharing in one place: the backend's and the relay's JSON read leniently,
/// the names, kinds and sizes the widget shows, and the local-disk helpers of a download.
/// </summary>
public static class ChatFiles
{
    /// <summary>How long a download keeps trying, waiting for the sender included.</summary>
    public static readonly TimeSpan WaitUpTo = TimeSpan.FromHours(1);

    /// <summary>How often a download waiting for its sender looks again.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(15);

    /// <summary>The most files a chat holds ready to send at once.</summary>
    public const int MaxPicked = 10;

    // Extension to MIME type and kind; anything not listed is a plain file.
    private static readonly Dictionary<string, (string Mime, string Kind)> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = ("image/jpeg", ChatFile.ImageKind), [".jpeg"] = ("image/jpeg", ChatFile.ImageKind),
        [".png"] = ("image/png", ChatFile.ImageKind), [".gif"] = ("image/gif", ChatFile.ImageKind),
        [".webp"] = ("image/webp", ChatFile.ImageKind), [".bmp"] = ("image/bmp", ChatFile.ImageKind),
        [".mp4"] = ("video/mp4", ChatFile.VideoKind), [".m4v"] = ("video/mp4", ChatFile.VideoKind),
        [".mov"] = ("video/quicktime", ChatFile.VideoKind), [".avi"] = ("video/x-msvideo", ChatFile.VideoKind),
        [".mkv"] = ("video/x-matroska", ChatFile.VideoKind), [".webm"] = ("video/webm", ChatFile.VideoKind),
        [".wmv"] = ("video/x-ms-wmv", ChatFile.VideoKind),
        [".mp3"] = ("audio/mpeg", ChatFile.AudioKind), [".wav"] = ("audio/wav", ChatFile.AudioKind),
        [".m4a"] = ("audio/mp4", ChatFile.AudioKind), [".aac"] = ("audio/aac", ChatFile.AudioKind),
        [".ogg"] = ("audio/ogg", ChatFile.AudioKind), [".flac"] = ("audio/flac", ChatFile.AudioKind),
        [".pdf"] = ("application/pdf", ChatFile.DocumentKind), [".txt"] = ("text/plain", ChatFile.DocumentKind),
        [".csv"] = ("text/csv", ChatFile.DocumentKind), [".rtf"] = ("application/rtf", ChatFile.DocumentKind),
        [".doc"] = ("application/msword", ChatFile.DocumentKind),
        [".docx"] = ("application/vnd.openxmlformats-officedocument.wordprocessingml.document", ChatFile.DocumentKind),
        [".xls"] = ("application/vnd.ms-excel", ChatFile.DocumentKind),
        [".xlsx"] = ("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ChatFile.DocumentKind),
        [".ppt"] = ("application/vnd.ms-powerpoint", ChatFile.DocumentKind),
        [".pptx"] = ("application/vnd.openxmlformats-officedocument.presentationml.presentation", ChatFile.DocumentKind),
        [".odt"] = ("application/vnd.oasis.opendocument.text", ChatFile.DocumentKind),
        [".ods"] = ("application/vnd.oasis.opendocument.spreadsheet", ChatFile.DocumentKind),
        [".zip"] = ("application/zip", ChatFile.FileKind), [".7z"] = ("application/x-7z-compressed", ChatFile.FileKind),
        [".rar"] = ("application/vnd.rar", ChatFile.FileKind),
    };

    // Archives: risky, and shown with their own icon.
    private static readonly HashSet<string> Archives = new(StringComparer.OrdinalIgnoreCase)
        { ".zip", ".7z", ".rar", ".cab", ".iso", ".img", ".vhd", ".vhdx", ".tar", ".gz", ".tgz" };

    // Programs, installers, scripts, shortcuts and web files: opening one can run code.
    private static readonly HashSet<string> Runnable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".dll", ".cpl", ".msc", ".jar", ".msi", ".msp", ".msix", ".msixbundle",
        ".appx", ".appxbundle", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
        ".hta", ".sh", ".reg", ".lnk", ".url", ".scf", ".html", ".htm", ".xhtml", ".mht", ".mhtml", ".svg",
    };

    private static readonly string[] Devices =
        ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
         "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"];

    /// <summary>A file id as the backend hands them out: a UUID. Nothing else is ever put in a path.</summary>
    public static bool IsValidId(string? id) => id is { Length: 36 } && Guid.TryParseExact(id, "D", out _);

    /// <summary>A file object from a message or a reply; null when it is not an object with an id.</summary>
    public static ChatFile? FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || Id(e, "id") is not { Length: > 0 } id) return null;
        var name = ChatJson.Text(e, "name") ?? "";
        string? senderName = null, senderFirst = null;
        if (e.TryGetProperty("sender", out var s))
        {
            if (s.ValueKind == JsonValueKind.Object) { senderName = ChatJson.Text(s, "name"); senderFirst = ChatJson.Text(s, "first_name"); }
            else if (s.ValueKind == JsonValueKind.String) senderName = s.GetString();
        }
        return new ChatFile(
            id, name, ChatJson.Long(e, "size") ?? 0, ChatJson.Text(e, "mime"), ChatJson.Text(e, "kind") ?? KindOf(name), ChatJson.Text(e, "caption"),
            ChatJson.Bool(e, "risky") ?? false, ChatJson.Time(e, "expires_at"), ChatJson.Bool(e, "expired") ?? false, ChatJson.Text(e, "url"),
            ChatJson.Text(e, "batch_id"), (int?)ChatJson.Long(e, "width"), (int?)ChatJson.Long(e, "height"), Double(e, "duration_s"),
            ChatJson.Text(e, "thumb_url"), senderName, senderFirst, ChatJson.Bool(e, "mine"), ChatJson.Bool(e, "available"), ChatJson.Text(e, "state"),
            ChatJson.Time(e, "created_at"), ChatJson.Text(e, "sha256"));
    }

    /// <summary>A file object from a whole reply body; null when it is not one.</summary>
    public static ChatFile? FromJson(string json) => Parse(json, FromJson);

    /// <summary>The sharing settings from <c>GET chat/files/</c>, bare or inside <c>files</c>.</summary>
    public static ChatFilesInfo? InfoFromJson(string json) => Parse(json, e =>
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("files", out var inner)) e = inner;
        if (e.ValueKind != JsonValueKind.Object) return null;
        return new ChatFilesInfo(
            ChatJson.Bool(e, "allowed") ?? false,
            ChatJson.Long(e, "max_bytes") is { } max and > 0 ? max : 1073741824L,
            (int)Math.Clamp(ChatJson.Long(e, "keep_days") ?? 30, 0, 3650));
    });

    /// <summary>The serve ticket; null unless its URLs pass <see cref="RelayUri"/> and it has not already run out at <paramref name="now"/>.</summary>
    public static ServeTicket? ServeTicketFromJson(string json, DateTimeOffset now) => Parse(json, e =>
        e.ValueKind == JsonValueKind.Object
        && ChatJson.Text(e, "ticket") is { Length: > 0 } ticket
        && RelayUri(ChatJson.Text(e, "wait_url")) is { } wait
        && RelayUri(ChatJson.Text(e, "push_base")) is { } push
        && Expiry(e, now) is { } expires
            ? new ServeTicket(ticket, wait, push, expires)
            : null);

    /// <summary>One file's download ticket. The inline URL falls back to the file URL; the status URL may be missing.</summary>
    public static FileTicket? TicketFromJson(string json, DateTimeOffset now) => Parse(json, e =>
        e.ValueKind == JsonValueKind.Object
        && RelayUri(ChatJson.Text(e, "url")) is { } url
        && Expiry(e, now) is { } expires
            ? new FileTicket(url, RelayUri(ChatJson.Text(e, "inline_url")) ?? url, RelayUri(ChatJson.Text(e, "status_url"))!, expires, ChatJson.Text(e, "sha256"))
            : null);

    /// <summary>The files the backend lists as shared from this PC: a bare array or one in
    /// <c>results</c>/<c>files</c>/<c>items</c>. Entries without a valid id are skipped; null when the body is no list.</summary>
    public static IReadOnlyList<SharedFile>? SharedFromJson(string json) => Parse<IReadOnlyList<SharedFile>>(json, root =>
    {
        if (root.ValueKind == JsonValueKind.Object)
            foreach (var wrapper in new[] { "results", "files", "items" })
                if (root.TryGetProperty(wrapper, out var list) && list.ValueKind == JsonValueKind.Array) { root = list; break; }
        if (root.ValueKind != JsonValueKind.Array) return null;
        return root.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object && IsValidId(Id(e, "id")))
            .Select(e => new SharedFile(
                Id(e, "id")!.ToLowerInvariant(), ChatJson.Text(e, "name") ?? "", ChatJson.Long(e, "size") ?? 0, ChatJson.Text(e, "chat_key") ?? "",
                ChatJson.Time(e, "created_at") ?? default, ChatJson.Text(e, "state") ?? "ok", ChatJson.Text(e, "chat_name")))
            .ToList();
    });

    /// <summary>One job from the relay's wait; null when the body names no job or no valid file.</summary>
    public static RelayJob? JobFromJson(string json) => Parse(json, e =>
        e.ValueKind == JsonValueKind.Object
        && Id(e, "job") is { Length: > 0 } job
        && Id(e, "file_id") is { } file && IsValidId(file)
            ? new RelayJob(job, file.ToLowerInvariant(), Math.Max(0, ChatJson.Long(e, "offset") ?? 0))
            : null);

    /// <summary>A relay URL fit to be called: absolute, and https unless the host is loopback
    /// (the rule the backend's base address follows). Null otherwise.</summary>
    public static Uri? RelayUri(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            ? uri
            : null;

    /// <summary>An executable, installer, script, shortcut, web file or archive: it asks before it is downloaded.</summary>
    public static bool IsRisky(string? name)
    {
        var ext = Ext(name);
        return Runnable.Contains(ext) || Archives.Contains(ext);
    }

    /// <summary>What the member is told before a risky file is downloaded.</summary>
    public static string RiskyText(string? senderFirst) =>
        $"This kind of file can harm your PC. Download it only if you trust {(string.IsNullOrWhiteSpace(senderFirst) ? "the sender" : senderFirst.Trim())} and expected it.";

    /// <summary>A name that is safe as one file name on Windows: no folder part, no reserved
    /// characters or device names, no trailing dots or spaces, at most 150 characters.</summary>
    public static string SafeName(string? name)
    {
        var s = (name ?? "").Replace('\\', '/');
        s = s[(s.LastIndexOf('/') + 1)..];
        var b = new StringBuilder(s.Length);
        foreach (var c in s) b.Append(c < 32 || "<>:\"|?*".Contains(c) ? '_' : c);
        s = b.ToString().Trim().TrimEnd('.', ' ');
        if (s.Length == 0) return "file";
        var stem = s.Split('.')[0].TrimEnd(' ');
        if (Devices.Contains(stem, StringComparer.OrdinalIgnoreCase)) s = "_" + s;
        if (s.Length > 150)
        {
            var ext = Path.GetExtension(s);
            if (ext.Length > 20) ext = "";
            s = s[..(150 - ext.Length)].TrimEnd('.', ' ') + ext;
        }
        return s;
    }

    /// <summary>The MIME type a file's extension stands for; application/octet-stream when unknown.</summary>
    public static string MimeOf(string? pathOrName) =>
        Types.TryGetValue(Ext(pathOrName), out var t) ? t.Mime : "application/octet-stream";

    /// <summary>The kind a file is sent as (<see cref="ChatFile.ImageKind"/> and the others), from its extension.</summary>
    public static string KindOf(string? pathOrName) =>
        Types.TryGetValue(Ext(pathOrName), out var t) ? t.Kind : ChatFile.FileKind;

    /// <summary>Which icon a file card shows: a kind from <see cref="KindOf"/>, or "archive" or "app" for a risky file.</summary>
    public static string IconKind(string? name) =>
        Archives.Contains(Ext(name)) ? "archive" : Runnable.Contains(Ext(name)) ? "app" : KindOf(name);

    /// <summary>A file on one line: what it is and its name, e.g. "Photo: beach.jpg".</summary>
    public static string Preview(string? name) => KindOf(name) switch
    {
        ChatFile.ImageKind => "Photo: ",
        ChatFile.VideoKind => "Video: ",
        ChatFile.AudioKind => "Audio: ",
        _ => "File: ",
    } + (string.IsNullOrWhiteSpace(name) ? "file" : name.Trim());

    /// <summary>A message on one line: deleted, its file and caption, or its text with whitespace collapsed.</summary>
    public static string PreviewLine(TeamMessage message)
    {
        if (message.Deleted) return ChatEdits.DeletedText;
        var text = string.Join(' ', message.Body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (message.File is { } file) return Preview(file.Name) + (text.Length > 0 ? ". " + text : "");
        return text.Length > 140 ? text[..140] : text;
    }

    /// <summary>A byte count for people: "512 B", "2.5 MB", "14 MB", "1 GB".</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes).ToString(CultureInfo.InvariantCulture) + " B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>What the member is told when a file is over the plan's limit.</summary>
    public static string TooBigText(long maxBytes) =>
        $"That file is too big. You can send files up to {FormatSize(maxBytes)}.";

    /// <summary>Splits picked files into those that can be attached and the sentences saying why
    /// the others can't: empty, over <paramref name="maxBytes"/>, or past <see cref="MaxPicked"/>
    /// counting the <paramref name="attached"/> ones already waiting.</summary>
    public static (IReadOnlyList<(string Path, long Size)> Accepted, IReadOnlyList<string> Refusals) CheckPicked(
        IReadOnlyList<(string Path, long Size)> picked, int attached, long maxBytes)
    {
        var accepted = new List<(string Path, long Size)>();
        int empty = 0, big = 0, over = 0;
        foreach (var p in picked)
        {
            if (p.Size <= 0) empty++;
            else if (p.Size > maxBytes) big++;
            else if (attached + accepted.Count >= MaxPicked) over++;
            else accepted.Add(p);
        }
        var refusals = new List<string>();
        if (empty > 0) refusals.Add(empty == 1 ? "That file is empty." : $"{empty} of those files are empty.");
        if (big > 0) refusals.Add(TooBigText(maxBytes));
        if (over > 0) refusals.Add($"You can send up to {MaxPicked} files at a time.");
        return (accepted, refusals);
    }

    /// <summary>Where a download is written while it arrives: beside its target, named after the
    /// file and its id so a new ask for the same file resumes it.</summary>
    public static string PartPath(string id, string name, string? folder, string? target)
    {
        var dir = target is null ? folder! : Path.GetDirectoryName(target)!;
        return Path.Combine(dir, SafeName(target is null ? name : Path.GetFileName(target)) + "." + id + ".part");
    }

    /// <summary>The first name in <paramref name="folder"/> not yet <paramref name="taken"/> (by
    /// default: no file or folder there): "a.pdf", then "a (1).pdf", "a (2).pdf" and so on.</summary>
    public static string FreeName(string folder, string name, Func<string, bool>? taken)
    {
        taken ??= p => File.Exists(p) || Directory.Exists(p);
        var safe = SafeName(name);
        var stem = Path.GetFileNameWithoutExtension(safe);
        var ext = Path.GetExtension(safe);
        for (var n = 0; n < 1000; n++)
        {
            var path = Path.Combine(folder, n == 0 ? safe : $"{stem} ({n}){ext}");
            if (!taken(path)) return path;
        }
        return Path.Combine(folder, $"{stem} ({Guid.NewGuid():N}){ext}");
    }

    /// <summary>Marks a downloaded file as from the internet (Zone.Identifier, ZoneId=3), so Windows
    /// warns before it is opened. Does nothing elsewhere, or when the disk has no such stream.</summary>
    public static void MarkFromInternet(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    /// <summary>A sha256 as 64 lower-case hex digits; null when it is not one.</summary>
    public static string? NormalHash(string? sha256)
    {
        var h = sha256?.Trim().ToLowerInvariant();
        return h is { Length: 64 } && h.All(char.IsAsciiHexDigit) ? h : null;
    }

    /// <summary>The extension a picture's bytes call for (".jpg", ".png", ".gif", ".webp", ".bmp");
    /// null when the bytes are none of these.</summary>
    public static string? SniffImage(byte[] bytes)
    {
        ReadOnlySpan<byte> b = bytes;
        if (b.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return ".jpg";
        if (b.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return ".png";
        if (b.StartsWith("GIF87a"u8) || b.StartsWith("GIF89a"u8)) return ".gif";
        if (b.Length >= 12 && b.StartsWith("RIFF"u8) && b[8..12].SequenceEqual("WEBP"u8)) return ".webp";
        if (b.Length >= 14 && b.StartsWith("BM"u8)) return ".bmp";
        return null;
    }

    private static T? Parse<T>(string json, Func<JsonElement, T?> read) where T : class
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return read(doc.RootElement);
        }
        catch (JsonException) { return null; }
    }

    // An expiry as sent (expires_at), or as seconds from now (expires_in); null when there is none or it has passed.
    private static DateTimeOffset? Expiry(JsonElement e, DateTimeOffset now)
    {
        var at = ChatJson.Time(e, "expires_at") ?? (ChatJson.Long(e, "expires_in") is { } s ? now.AddSeconds(s) : null);
        return at > now ? at : null;
    }

    private static string Ext(string? name) => Path.GetExtension((name ?? "").Trim().TrimEnd('.', ' '));

    // An id sent as a string or as a number.
    private static string? Id(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ChatJson.Text(e, name);

    private static double? Double(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;
}
