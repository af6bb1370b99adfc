/*
 * Runs the updater program as a separate process against a desktop process that has already ended,
 * and checks that it unpacks a zip over the target folder and starts the named program there.
 * Files in the package replace their old copies, while files not in the package stay. The new
 * start.sh writes started.txt, and its content shows which version of the script ran.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace ZalteVio.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task UpdaterExtractsThePackageOverTheTargetAndStartsTheProgramThere()
    {
        var root = Directory.CreateTempSubdirectory("zaltevio-updater").FullName;
        var target = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        File.WriteAllText(Path.Combine(target, "start.sh"), "#!/bin/sh\necho old > started.txt\n");
        // Gives the old script execute permission; the test depends on Unix file modes and
        // /bin/sh.
        File.SetUnixFileMode(Path.Combine(target, "start.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(target, "notes.txt"), "old");
        File.WriteAllText(Path.Combine(target, "kept.txt"), "kept");
        var package = Path.Combine(root, "package.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[] { ("start.sh", "#!/bin/sh\necho new > started.txt\n"), ("notes.txt", "new") })
            {
                var entry = archive.CreateEntry(name);
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }
        // "true" exits at once, which gives a real pid whose process has already ended, so the
        // updater has nothing to wait for.
        using var desktop = Process.Start("true")!;
        await desktop.WaitForExitAsync();

        // The updater dll is run with dotnet from the test's own output folder.
        using var updater = Process.Start("dotnet",
        [
            Path.Combine(AppContext.BaseDirectory, "ZalteVio.Updater.dll"),
            "--pid", desktop.Id.ToString(), "--zip", package, "--target", target, "--exe", "start.sh"
        ]);
        await updater.WaitForExitAsync();

        Assert.Equal(0, updater.ExitCode);
        Assert.Equal(("new", "kept"), (File.ReadAllText(Path.Combine(target, "notes.txt")), File.ReadAllText(Path.Combine(target, "kept.txt"))));
        var started = Path.Combine(target, "started.txt");
        // The started program runs on its own, so the test polls for started.txt for about ten
        // seconds at most.
        for (var i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(100);
        // "new" shows that the extracted script, not the old one, was started.
        Assert.Equal("new", File.ReadAllText(started).Trim());
    }
}
