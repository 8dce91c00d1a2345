using System.Security.Cryptography;
using System.Text.Json;

namespace Sydario.App.Services;

/// <summary>
/// One file sealed at send time: a private copy under the seal root, with where it came from.
/// </summary>
public sealed record SealedAttachmentInfo(
    Guid AttachmentId,
    string SealedPath,
    string FileName,
    string OriginPath,
    string ContentHash);

/// <summary>
/// Seals files referenced by a chat message: copies them under
/// &lt;root&gt;/&lt;user&gt;/&lt;session&gt;/&lt;attachment id&gt;/ so later turns read the file as it was when sent.
/// The root is the data root's attached folder (SydarioPathBootstrap configures it).
/// </summary>
public static class ReferencedFileSealHelper
{
    private static string? _root;

    /// <summary>Sets the folder that sealed copies go under.</summary>
    public static void ConfigureRoot(string root)
    {
        _root = string.IsNullOrWhiteSpace(root) ? null : root;
    }

    /// <summary>The seal root; without a configured root, %LocalAppData%/sydario/attached.</summary>
    public static string GetSealRoot()
    {
        var root = _root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "sydario", "attached");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>Copies each file into the seal folder of the user's session; a missing file throws.</summary>
    public static IReadOnlyList<SealedAttachmentInfo> SealFiles(
        string userId, string sessionId, IReadOnlyList<(string FilePath, string FileName)> files)
    {
        var result = new List<SealedAttachmentInfo>(files.Count);
        foreach (var (filePath, fileName) in files)
        {
            var id = Guid.NewGuid();
            var name = SafeName(string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(filePath) : fileName);
            var target = Path.Combine(SessionDir(userId, sessionId), id.ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(filePath, target, overwrite: false);
            result.Add(new SealedAttachmentInfo(id, target, name, Path.GetFullPath(filePath), HashFile(target)));
        }
        return result;
    }

    /// <summary>Writes a recorded clip as a sealed WAV under the part's id.</summary>
    public static SealedAttachmentInfo SealAudioWav(
        string userId, string sessionId, Guid partId, byte[] wavBytes, string fileName)
    {
        var name = SafeName(string.IsNullOrWhiteSpace(fileName) ? "voice.wav" : fileName);
        var target = Path.Combine(SessionDir(userId, sessionId), partId.ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target, wavBytes);
        return new SealedAttachmentInfo(partId, target, name, target, Convert.ToHexString(SHA256.HashData(wavBytes)).ToLowerInvariant());
    }

    /// <summary>
    /// The files_json array that the referenced-documents tool reads:
    /// [{path, filename, attachment_id, origin_path, content_hash}].
    /// </summary>
    public static string ToFilesJson(IReadOnlyList<SealedAttachmentInfo> attachments) =>
        JsonSerializer.Serialize(attachments.Select(a => new Dictionary<string, string>
        {
            ["path"] = a.SealedPath,
            ["filename"] = a.FileName,
            ["attachment_id"] = a.AttachmentId.ToString(),
            ["origin_path"] = a.OriginPath,
            ["content_hash"] = a.ContentHash
        }));

    private static string SessionDir(string userId, string sessionId) =>
        Path.Combine(GetSealRoot(), SafeName(userId), SafeName(sessionId));

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Select(c => invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray();
        var safe = new string(chars).Trim();
        return safe.Length == 0 || safe == "." || safe == ".." ? "_" : safe;
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
