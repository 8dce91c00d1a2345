/*
 * Maps each runtime manifest component to where it belongs under the application directory, and
 * judges whether it is already installed. Resolve switches on the trimmed, lower-cased component
 * id. A ZipExtract target is judged by a probe path, and a File target by a non-empty file at
 * PrimaryPath. The acquire service calls Resolve and then IsPresent for each component, and uses
 * IsSoftFailComponent to keep going when a document-vision component fails.
 */
using Sydario.AssetDistribution.Models;

namespace Sydario.AssetDistribution;

public static class AssetLayoutMapper
{
    /// <summary>
    /// Each case accepts two id spellings, and trimming plus lower-casing lets " Image.Postgres"
    /// match. Unknown ids fall through to a plain file under cache/cdn-downloads named after the
    /// manifest file. Container image tars use fixed file names, whatever the manifest path says.
    /// </summary>
    public static LocalTarget Resolve(string appBaseDirectory, RuntimeComponent component)
    {
        var id = component.Id.Trim().ToLowerInvariant();
        var fileName = Path.GetFileName(component.Path.Replace('\\', '/'));

        return id switch
        {
            "tools.linux" or "tools" => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "cache", "cdn-downloads", fileName),
                ExtractToDirectory: appBaseDirectory,
                Kind: LocalTargetKind.ZipExtract,
                PresenceProbePath: Path.Combine(appBaseDirectory, "tools", "linux", "bin")),

            "rootfs.ubuntu22" or "rootfs" => new LocalTarget(
                PrimaryPath: Path.Combine(
                    appBaseDirectory,
                    "resources",
                    "container-runtime",
                    "custom-distro",
                    "rootfs.tar"),
                ExtractToDirectory: null,
                Kind: LocalTargetKind.File),

            "image.postgres" or "postgres" => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "resources", "postgresql", "postgres-15.tar"),
                ExtractToDirectory: null,
                Kind: LocalTargetKind.File,
                AlsoCopyTo: Path.Combine(appBaseDirectory, "postgresql", "postgres-15.tar")),

            "milvus" or "image.milvus" => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "resources", "milvus", "milvus-v2.3.3.tar"),
                ExtractToDirectory: null,
                Kind: LocalTargetKind.File,
                AlsoCopyTo: Path.Combine(appBaseDirectory, "milvus", "milvus-v2.3.3.tar")),

            "ollama" or "image.ollama" => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "resources", "ollama", "ollama-0.32.15.tar"),
                ExtractToDirectory: null,
                Kind: LocalTargetKind.File,
                AlsoCopyTo: Path.Combine(appBaseDirectory, "ollama", "ollama-0.32.15.tar")),

            "document-vision" or "document.vision" => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "cache", "cdn-downloads", fileName),
                ExtractToDirectory: Path.Combine(appBaseDirectory, "resources"),
                Kind: LocalTargetKind.ZipExtract,
                PresenceProbePath: Path.Combine(appBaseDirectory, "resources", "document-vision")),

            "document-vision-runtime" or "document.vision.runtime" => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "cache", "cdn-downloads", fileName),
                ExtractToDirectory: appBaseDirectory,
                Kind: LocalTargetKind.ZipExtract,
                PresenceProbePath: Path.Combine(
                    appBaseDirectory,
                    "document-vision-worker",
                    "Sydario.DocumentVision.Worker.exe")),

            _ => new LocalTarget(
                PrimaryPath: Path.Combine(appBaseDirectory, "cache", "cdn-downloads", fileName),
                ExtractToDirectory: null,
                Kind: LocalTargetKind.File)
        };
    }

    /// <summary>
    /// A ZipExtract target probes PresenceProbePath, or ExtractToDirectory when no probe is set. A
    /// non-empty probe file counts as present, and so does a non-empty directory. The
    /// document-vision cases also require an OCR model DLL. When neither check succeeds, a
    /// non-empty bin subfolder of the probe still counts as present.
    /// </summary>
    public static bool IsPresent(LocalTarget target)
    {
        if (target.Kind == LocalTargetKind.ZipExtract)
        {
            var probe = target.PresenceProbePath ?? target.ExtractToDirectory;
            if (string.IsNullOrEmpty(probe))
            {
                return false;
            }

            if (File.Exists(probe) && new FileInfo(probe).Length > 0)
            {
                // A worker executable alone is not enough; the model DLL must exist somewhere
                // under the executable's folder.
                if (probe.EndsWith("Sydario.DocumentVision.Worker.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return HasOcrModelDll(Path.GetDirectoryName(probe));
                }

                return true;
            }

            if (Directory.Exists(probe))
            {
                // Also matches the spelling with a trailing separator, so a probe ending in
                // document-vision plus separator is still routed to the DLL check.
                if (probe.EndsWith("document-vision", StringComparison.OrdinalIgnoreCase)
                    || probe.EndsWith("document-vision" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return HasOcrModelDll(probe);
                }

                if (Directory.EnumerateFileSystemEntries(probe).Any())
                {
                    return true;
                }
            }

            var binDir = Path.Combine(probe, "bin");
            return Directory.Exists(binDir) && Directory.EnumerateFileSystemEntries(binDir).Any();
        }

        // File targets check only PrimaryPath; a missing AlsoCopyTo copy is restored by the
        // acquire service, not reported here.
        return File.Exists(target.PrimaryPath) && new FileInfo(target.PrimaryPath).Length > 0;
    }

    /// <summary>
    /// True only when a non-empty file matching the PaddleOCR LocalV model DLL pattern exists
    /// anywhere beneath the directory. A missing directory or any enumeration error gives false.
    /// </summary>
    private static bool HasOcrModelDll(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return false;
        }

        try
        {
            return Directory.EnumerateFiles(directory, "Sdcb.PaddleOCR.Models.LocalV*.dll", SearchOption.AllDirectories)
                .Any(p => new FileInfo(p).Length > 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists the ids whose download or install failure is logged and skipped instead of failing the
    /// whole run.
    /// </summary>
    public static bool IsSoftFailComponent(string componentId) =>
        componentId.Equals("document-vision", StringComparison.OrdinalIgnoreCase)
        || componentId.Equals("document.vision", StringComparison.OrdinalIgnoreCase)
        || componentId.Equals("document-vision-runtime", StringComparison.OrdinalIgnoreCase)
        || componentId.Equals("document.vision.runtime", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// PrimaryPath is the installed file for File targets; ExtractToDirectory is the unzip destination;
/// AlsoCopyTo is an optional mirror of the primary; PresenceProbePath overrides the path IsPresent
/// checks.
/// </summary>
public sealed record LocalTarget(
    string PrimaryPath,
    string? ExtractToDirectory,
    LocalTargetKind Kind,
    string? AlsoCopyTo = null,
    string? PresenceProbePath = null);
