using System.Diagnostics;
using System.IO.Compression;

// Applies a desktop update. The desktop's LaunchUpdater starts it from the update folder with
// --pid <the desktop's process id> --zip <the package> --target <the install folder> --exe <the desktop's file name>:
// it waits for that process to end, extracts the package over the install folder and starts the
// desktop again from there.
var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

if (!options.TryGetValue("--pid", out var pidText) || !int.TryParse(pidText, out var pid)
    || !options.TryGetValue("--zip", out var zip)
    || !options.TryGetValue("--target", out var target)
    || !options.TryGetValue("--exe", out var exe))
{
    Console.Error.WriteLine("Kullanım: ZalteVio.Updater --pid <id> --zip <paket> --target <klasör> --exe <dosya>");
    return 2;
}

try
{
    using var process = Process.GetProcessById(pid);
    process.WaitForExit();
}
catch (ArgumentException)
{
    // The process is already gone, so it has ended.
}

ZipFile.ExtractToDirectory(zip, target, overwriteFiles: true);
Process.Start(new ProcessStartInfo(Path.Combine(target, exe)) { WorkingDirectory = target, UseShellExecute = false });
return 0;
