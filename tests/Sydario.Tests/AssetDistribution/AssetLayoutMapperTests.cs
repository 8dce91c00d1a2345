/*
 * Checks AssetLayoutMapper.IsPresent against real files created under a temp app base, one case
 * per data row.
 */
using Sydario.AssetDistribution;
using Sydario.AssetDistribution.Models;
using Xunit;

namespace Sydario.Tests.AssetDistribution;

/// <summary>Whether a component counts as already installed decides between skip and download.</summary>
public sealed class AssetLayoutMapperTests
{
    /// <summary>
    /// Each row gives a component id, the '|'-separated relative files to create, and the expected
    /// answer. The rows expect these rules: no files means absent; the id is trimmed and
    /// case-insensitive; document-vision needs the model dll, not just any file; document.vision
    /// maps the same way; the runtime needs both the worker exe and a model dll; an unknown id is
    /// present once cache/cdn-downloads holds the file named in Path.
    /// </summary>
    [Theory]
    [InlineData("tools.linux", "", false)]
    [InlineData(" Tools.Linux ", "tools/linux/bin/nerdctl", true)]
    [InlineData("document-vision", "resources/document-vision/readme.txt", false)]
    [InlineData("document.vision", "resources/document-vision/x/Sdcb.PaddleOCR.Models.LocalV4.dll", true)]
    [InlineData("document-vision-runtime", "document-vision-worker/Sydario.DocumentVision.Worker.exe", false)]
    [InlineData("document-vision-runtime", "document-vision-worker/Sydario.DocumentVision.Worker.exe|document-vision-worker/m/Sdcb.PaddleOCR.Models.LocalV4.dll", true)]
    [InlineData("unknown.asset", "cache/cdn-downloads/asset.bin", true)]
    public void A_component_is_present_only_when_its_layout_says_so(string id, string files, bool expected)
    {
        var appBase = Directory.CreateTempSubdirectory("sydario-layout-").FullName;
        try
        {
            foreach (var rel in files.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var path = Path.Combine(appBase, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "x");
            }

            // Path only matters for the unknown id, whose file name asset.bin is what the last row
            // creates.
            var target = AssetLayoutMapper.Resolve(appBase, new RuntimeComponent { Id = id, Path = "files/asset.bin" });

            Assert.Equal(expected, AssetLayoutMapper.IsPresent(target));
        }
        finally
        {
            Directory.Delete(appBase, recursive: true);
        }
    }
}
