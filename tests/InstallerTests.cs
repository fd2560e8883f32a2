/*
 * These tests run the child installer of MainInstaller against fake Visual Studio installs made
 * under a fresh temporary folder. The constructor makes that folder the current directory, sends
 * console output into _log, clears the VS7 registry key and writes two packages beside the
 * library. Each test registers installs through the VS7 key or vswhere.txt, calls Install,
 * Uninstall or Rollback on Child(), and checks the extension folders, the registry or the log.
 * Dispose restores the console and the directory and deletes the folder.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DevExtreme.AspNet.Mvc.Installer;
using Microsoft.Win32;
using Xunit;

// Each test makes stand-in Visual Studio installs in a temporary folder that is also the current
// directory, where the library looks for vswhere (Program Files (x86) is "" under Mono). The tests share
// that directory, the console and the registry, so they all stand in this one class and run one at a time.
public class InstallerTests : IDisposable {
    /// <summary>
    /// Name of the folder that the tests expect under each install's Common7/IDE/Extensions.
    /// </summary>
    const string ExtensionName = "DevExtreme.AspNet.Mvc_23.2";
    /// <summary>
    /// Each value under this key is named by a version such as "14.0" and holds an install path.
    /// </summary>
    const string VS7 = @"SOFTWARE\Microsoft\VisualStudio\SxS\VS7";
    const string Dll = "DevExtreme.AspNet.Mvc.Scaffolding.VS16.9.dll";
    const string CoreTemplate = "ProjectTemplates/CSharp/.Net Core/1033/CSharpAspNetCoreApp";
    const string Mvc5Template = "ProjectTemplates/CSharp/Web/1033/CSharpMvc5App";
    const string WebArchive = "ProjectTemplates/CSharpWeb_Mvc5.zip";
    const string GridArchive = "ItemTemplates/DevExtreme_Grid.zip";
    /// <summary>
    /// MakePackage writes both packages into this folder, where the installer under test is loaded
    /// from.
    /// </summary>
    static readonly string LibraryFolder = Path.GetDirectoryName(typeof(MainInstaller).Assembly.Location);
    static readonly string VS2022Package = Path.Combine(LibraryFolder, "DevExtreme.AspNet.Mvc.VisualStudio.VS2022.vsix");

    readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string _oldDirectory = Environment.CurrentDirectory;
    readonly TextWriter _oldOut = Console.Out;
    /// <summary>
    /// Console output is captured here because Child() gives the installer a LogToConsole context;
    /// the discovery test searches it for skip messages.
    /// </summary>
    readonly StringWriter _log = new StringWriter();

    public InstallerTests() {
        Directory.CreateDirectory(_root);
        Environment.CurrentDirectory = _root;
        Console.SetOut(_log);
        // Passing false means a missing key is no error, so each test starts with only the
        // registry installs it adds itself.
        Registry.LocalMachine.DeleteSubKeyTree(VS7, false);
        // The marker file in each package shows in the file lists which package reached which
        // install.
        MakePackage(Path.Combine(LibraryFolder, "DevExtreme.AspNet.Mvc.VisualStudio.vsix"), "default.txt");
        MakePackage(VS2022Package, "VS2022.txt");
    }

    public void Dispose() {
        Console.SetOut(_oldOut);
        Environment.CurrentDirectory = _oldDirectory;
        Directory.Delete(_root, true);
    }

    [Fact]
    public void Install_puts_the_package_into_each_Visual_Studio_with_its_version_rules() {
        var vs = MakeMachine();

        Child().Install(new Hashtable());

        // The 2015 install gets no scaffolding dll, the 2019 one gets no archives, and only 2022
        // gets the VS2022 package with a zip beside each template folder. The core template path
        // appears with a space here although MakePackage stores it with %20.
        AssertFiles(vs[0], CoreTemplate + "/MyTemplate.vstemplate", Mvc5Template + "/MyTemplate.vstemplate", WebArchive, GridArchive, "default.txt");
        AssertFiles(vs[1], Dll, CoreTemplate + "/MyTemplate.vstemplate", Mvc5Template + "/MyTemplate.vstemplate", "default.txt");
        AssertFiles(vs[2], Dll, CoreTemplate + "/MyTemplate.vstemplate", CoreTemplate + ".zip", Mvc5Template + "/MyTemplate.vstemplate", Mvc5Template + ".zip",
            WebArchive, GridArchive, "VS2022.txt");
        // Each template zip holds only the vstemplate, under its bare name.
        using(var zip = ZipFile.OpenRead(Path.Combine(ExtensionPath(vs[2]), Mvc5Template + ".zip"))) {
            Assert.Equal("MyTemplate.vstemplate", zip.Entries.Single().FullName);
        }
    }

    [Fact]
    public void Uninstall_deletes_the_extension_from_each_Visual_Studio() {
        var vs = MakeMachine();
        Child().Install(new Hashtable());

        Child().Uninstall(new Hashtable());

        Assert.All(vs, path => Assert.False(Directory.Exists(ExtensionPath(path))));
    }

    [Fact]
    public void Rollback_after_a_failed_install_leaves_no_extension() {
        var vs = MakeMachine();
        // Without the 2022 package, Install throws only after the 2015 extension is already
        // written, so Rollback has real work to undo.
        File.Delete(VS2022Package);
        var child = Child();
        var state = new Hashtable();

        Assert.Throws<FileNotFoundException>(() => child.Install(state));
        Assert.True(Directory.Exists(ExtensionPath(vs[0])));
        child.Rollback(state);

        Assert.All(vs, path => Assert.False(Directory.Exists(ExtensionPath(path))));
    }

    [Fact]
    public void Discovery_reads_2017_from_the_registry_without_vswhere_and_skips_installs_without_devenv() {
        var fromRegistry = MakeVisualStudio("VS2017");
        // The value name is the version and the data is the path, as in the VS7 key.
        Registry.LocalMachine.CreateSubKey(VS7).SetValue("15.0", fromRegistry);
        Child().Install(new Hashtable());
        Assert.True(Directory.Exists(ExtensionPath(fromRegistry)));
        // Discovery still asks for 14.0 with no registry value, so it logs an empty path and skips
        // it.
        Assert.Contains("Skipping non-existing Visual Studio (version: '14.0', path: '')", _log.ToString());

        var release = MakeVisualStudio("VS2017 Release");
        var preview = MakeVisualStudio("VS2017 Preview");
        var preview2022 = MakeVisualStudio("VS2022 Preview");
        var withoutDevEnv = MakeVisualStudio("VS2019", devEnv: false);
        // Only the 2022 prerelease is installed, because the 2017 preview is skipped. The 2019
        // install is skipped for lacking devenv.exe and is logged as '16.0', not '16.11.0'.
        WriteVsWhere("15.9.0 release " + release, "15.9.1 prerelease " + preview, "17.9.0 prerelease " + preview2022, "16.11.0 release " + withoutDevEnv);
        Child().Install(new Hashtable());

        Assert.True(Directory.Exists(ExtensionPath(release)));
        Assert.False(Directory.Exists(ExtensionPath(preview)));
        Assert.True(File.Exists(Path.Combine(ExtensionPath(preview2022), "VS2022.txt")));
        Assert.Contains("Skipping non-existing Visual Studio (version: '16.0', path: '" + withoutDevEnv + "')", _log.ToString());
    }

    [Fact]
    public void Install_clears_its_pending_deletion_replaces_an_earlier_folder_and_touches_only_an_existing_configurationchanged() {
        var vs2015 = MakeVisualStudio("VS2015");
        var vs2017 = MakeVisualStudio("VS2017");
        Registry.LocalMachine.CreateSubKey(VS7).SetValue("14.0", vs2015);
        Registry.LocalMachine.CreateSubKey(VS7).SetValue("15.0", vs2017);
        // A value here that points at our extension folder, with a trailing backslash, must be
        // removed by Install; the value for another extension must stay.
        var pendingDeletions = @"Software\Microsoft\VisualStudio\14.0\ExtensionManager\PendingDeletions";
        using(var key = Registry.CurrentUser.CreateSubKey(pendingDeletions)) {
            key.SetValue("ours", ExtensionPath(vs2015) + "\\");
            key.SetValue("other", Path.Combine(ExtensionsFolder(vs2015), "Other") + "\\");
        }
        var leftOver = Path.Combine(ExtensionPath(vs2015), "left-over.txt");
        Directory.CreateDirectory(ExtensionPath(vs2015));
        File.WriteAllText(leftOver, "");
        // An old timestamp lets the test see that Install touched this file; the 2017 install has
        // no such file and must not get one.
        var configChanged = Path.Combine(ExtensionsFolder(vs2015), "extensions.configurationchanged");
        File.WriteAllText(configChanged, "");
        File.SetLastWriteTime(configChanged, new DateTime(2000, 1, 1));

        try {
            Child().Install(new Hashtable());
            using(var key = Registry.CurrentUser.OpenSubKey(pendingDeletions)) {
                Assert.Equal(new[] { "other" }, key.GetValueNames());
            }
        } finally {
            // The key is deleted even when an assert fails, so the current-user registry carries
            // nothing into later tests.
            Registry.CurrentUser.DeleteSubKeyTree(pendingDeletions, false);
        }
        Assert.False(File.Exists(leftOver));
        Assert.True(File.GetLastWriteTime(configChanged) > new DateTime(2000, 1, 1));
        Assert.False(File.Exists(Path.Combine(ExtensionsFolder(vs2017), "extensions.configurationchanged")));
    }

    // The child installer in MainInstaller's Installers, with the context that a host hands on to it.
    static Installer Child() {
        var child = new MainInstaller().Installers[0];
        // Without a context the installer has nowhere to log.
        child.Context = new InstallContext(null, new[] { "LogToConsole=true" });
        return child;
    }

    // 2015 from the registry, a 2019 prerelease and a 2022 from vswhere.
    string[] MakeMachine() {
        var vs = new[] { MakeVisualStudio("VS2015"), MakeVisualStudio("VS2019 Preview"), MakeVisualStudio("VS2022") };
        Registry.LocalMachine.CreateSubKey(VS7).SetValue("14.0", vs[0]);
        WriteVsWhere("16.11.0 prerelease " + vs[1], "17.8.0 release " + vs[2]);
        return vs;
    }

    string MakeVisualStudio(string name, bool devEnv = true) {
        var vs = Path.Combine(_root, name);
        // Creating the Extensions folder also makes Common7/IDE, where devenv.exe is written next.
        Directory.CreateDirectory(ExtensionsFolder(vs));
        if(devEnv) File.WriteAllText(Path.Combine(vs, "Common7", "IDE", "devenv.exe"), "");
        return vs;
    }

    // Mono runs the file in real folders, and File.Exists looks for the one name with backslashes in it,
    // which only a program outside Mono's path mapping can make. Both must be executable.
    static void WriteVsWhere(params string[] installs) {
        var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vswhere.exe");
        // -D creates the leading folders.
        Process.Start("install", "-D -m 755 \"" + source + "\" \"Microsoft Visual Studio/Installer/vswhere.exe\"").WaitForExit();
        Process.Start("install", "-m 755 \"" + source + "\" \"Microsoft Visual Studio\\Installer\\vswhere.exe\"").WaitForExit();
        // Each line gives a version, "release" or "prerelease", and a path, separated by single
        // spaces.
        File.WriteAllLines("vswhere.txt", installs);
    }

    static void MakePackage(string path, string marker) {
        // ZipArchiveMode.Create fails on an existing file, so any earlier package is removed
        // first.
        File.Delete(path);
        using(var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
            // A space in an entry name is written as %20. Each entry's content is its own name.
            var entries = new[] { Dll, CoreTemplate.Replace(" ", "%20") + "/MyTemplate.vstemplate", Mvc5Template + "/MyTemplate.vstemplate", WebArchive, GridArchive, marker };
            foreach(var entry in entries) {
                using(var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
            }
        }
    }

    static string ExtensionsFolder(string vs) {
        return Path.Combine(vs, "Common7", "IDE", "Extensions");
    }

    static string ExtensionPath(string vs) {
        return Path.Combine(ExtensionsFolder(vs), ExtensionName);
    }

    static void AssertFiles(string vs, params string[] expected) {
        var root = ExtensionPath(vs);
        // Paths are made relative to the extension folder by cutting off its path and the
        // separator.
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1));
        // Both lists are sorted ordinally so the order in which the file system lists files does
        // not matter.
        Assert.Equal(expected.OrderBy(f => f, StringComparer.Ordinal), files.OrderBy(f => f, StringComparer.Ordinal));
    }
}
