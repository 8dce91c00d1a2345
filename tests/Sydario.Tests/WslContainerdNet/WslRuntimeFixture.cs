/*
 * Builds one IWslContainerdRuntime through AddWslContainerdNet over a temp folder laid out like an
 * installed app. The layout holds empty tool files, a containerd start script, a minimal rootfs
 * archive, an empty helper executable and a PostgreSQL image archive tagged postgres:15. The
 * constructor writes all of these before resolving the runtime, because the options are taken from
 * that folder. Log collects the runtime's log lines for assertion messages. Dispose unregisters
 * the fixture's uniquely named distribution through wsl.exe and then deletes the folder.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net;
using WslContainerd.Net.Abstractions;

namespace Sydario.Tests.WslContainerdNet;

/// <summary>
/// IWslContainerdRuntime built by AddWslContainerdNet as the WPF app calls it, against the wsl stand-in
/// (stubs/wsl/bin on PATH). The app folder holds the tools, start script and rootfs.tar the options
/// point at; the distribution has its own name, so its state is this fixture's alone.
/// </summary>
public sealed class WslRuntimeFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("sydario-wsl-").FullName;
    /// <summary>
    /// Eight hex characters from a new Guid; Dispose unregisters this name.
    /// </summary>
    private string Distro { get; } = "sydario-test-" + Guid.NewGuid().ToString("N")[..8];
    public string ImageTar => Path.Combine(Dir, "postgres-15.tar");
    public string HelperPath => Path.Combine(AppDir, "Sydario.ElevationHelper.exe");
    // The program folder has a space in its path, as under Program Files.
    private string AppDir => Path.Combine(Dir, "Program Files", "Sydario");
    public List<string> Log { get; } = new();
    public IWslContainerdRuntime Runtime { get; }

    public WslRuntimeFixture()
    {
        var app = AppDir;
        // Only the three tool files have to exist; they are written empty.
        var tools = Directory.CreateDirectory(Path.Combine(app, "tools", "linux", "bin")).FullName;
        foreach (var tool in new[] { "nerdctl", "ctr", "containerd" })
            File.WriteAllText(Path.Combine(tools, tool), "");
        Directory.CreateDirectory(Path.Combine(app, "scripts"));
        // Starts containerd in the background from the tools folder set in
        // WSL_CONTAINERD_TOOLS_DIR, with its output written to a log file.
        File.WriteAllText(Path.Combine(app, "scripts", "start-containerd.sh"),
            "#!/bin/sh\r\n\"$WSL_CONTAINERD_TOOLS_DIR/containerd\" --config /etc/containerd/config.toml > /var/log/containerd.log 2>&1 &\r\n");
        var distroDir = Directory.CreateDirectory(Path.Combine(app, "resources", "container-runtime", "custom-distro")).FullName;
        // A rootfs with a single os-release entry.
        WriteTar(Path.Combine(distroDir, "rootfs.tar"), ("etc/os-release", "ID=sydario\n"));
        // A save-style archive: an image config and a manifest tagging it postgres:15, with no
        // layers.
        WriteTar(ImageTar,
            ("config.json", """{"architecture":"amd64","os":"linux","config":{"Entrypoint":["docker-entrypoint.sh"],"Cmd":["postgres"]}}"""),
            ("manifest.json", """[{"Config":"config.json","RepoTags":["postgres:15"],"Layers":[]}]"""));
        // An empty file is enough for the helper to exist; one test deletes it to check the
        // missing-helper result.
        File.WriteAllText(HelperPath, "");

        // Options are derived from the app folder, with the unique distribution name and a wsl
        // folder under Dir.
        var options = WslContainerdOptions.FromAppBaseDirectory(app, Distro, Path.Combine(Dir, "wsl"));
        options.ElevationHelperPath = HelperPath;
        Runtime = new ServiceCollection()
            .AddWslContainerdNet(options, new TestLogger(Log), null)
            .BuildServiceProvider()
            .GetRequiredService<IWslContainerdRuntime>();
    }

    public void Dispose()
    {
        // Output is redirected to keep it out of the test run, and the wait ensures unregistering
        // finishes before the folder is deleted.
        using (var p = Process.Start(new ProcessStartInfo("wsl.exe", $"--unregister {Distro}") { RedirectStandardOutput = true }))
            p?.WaitForExit();
        Directory.Delete(Dir, recursive: true);
    }

    private static void WriteTar(string path, params (string Name, string Text)[] entries)
    {
        // The writer disposes the file stream it is given, so the archive is complete once the
        // method returns.
        using var writer = new TarWriter(File.Create(path));
        foreach (var (name, text) in entries)
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
    }
}
