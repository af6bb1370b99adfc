/*
 * Checks that the built desktop assembly's compiled resources hold the BAML page named by
 * App.xaml's StartupUri, loading the desktop DLL of the same build configuration into a
 * collectible context that is unloaded afterwards.
 */
using System.Collections;
using System.Resources;
using System.Runtime.Loader;
using System.Xml.Linq;

namespace ZalteVio.Tests;

public class DesktopResourcesTests
{
    [Fact]
    public void BuiltDesktopHoldsThePageThatAppStartsWith()
    {
        // tests/ZalteVio.Tests/bin/<Configuration>/net10.0/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five parents up from net10.0 are Configuration, bin, ZalteVio.Tests, tests, then the
        // repository root.
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var desktop = Path.Combine(root, "ZalteVio.Desktop");
        var startupUri = (string)XDocument.Load(Path.Combine(desktop, "src", "App.xaml")).Root!.Attribute("StartupUri")!;
        // A StartupUri of MainWindow.xaml becomes mainwindow.baml, matching the lowercase keys in
        // g.resources.
        var page = Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant();

        var context = new AssemblyLoadContext("desktop-resources", isCollectible: true);
        try
        {
            var assembly = context.LoadFromAssemblyPath(
                Path.Combine(desktop, "bin", output.Parent.Name, "net10.0-windows", "ZalteVio.Desktop.dll"));
            using var reader = new ResourceReader(assembly.GetManifestResourceStream("ZalteVio.Desktop.g.resources")!);
            var names = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
            Assert.Contains(page, names);
        }
        finally
        {
            context.Unload();
        }
    }
}
