// Stand-in for InstallUtil.exe, the host that loads this library. Mono's installutil.exe is no host
// for it: Mono's System.Configuration.Install leaves Installer.Install, Commit, Rollback and Uninstall
// empty, so a parent installer never runs its children and hands them no Context. This program does
// the host's part: "InstallUtil.exe [/u] ASSEMBLY" creates each [RunInstaller(true)] class and, for each
// installer in its Installers, hands on a context that logs to the console and calls Install then
// Commit, or Rollback when Install throws, or Uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class Program {
    static int Main(string[] args) {
        var uninstall = args.Contains("/u");
        var assembly = Assembly.LoadFrom(args.Last());
        var types = assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false)
            .Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));

        foreach(var type in types) {
            var main = (Installer)Activator.CreateInstance(type);
            foreach(Installer installer in main.Installers) {
                installer.Context = new InstallContext(null, new[] { "LogToConsole=true" });
                var state = new Hashtable();
                if(uninstall) {
                    installer.Uninstall(state);
                    continue;
                }
                try {
                    installer.Install(state);
                } catch(Exception e) {
                    Console.Error.WriteLine("Install failed, rolling back: " + e.Message);
                    installer.Rollback(state);
                    return 1;
                }
                installer.Commit(state);
            }
        }
        return 0;
    }
}
