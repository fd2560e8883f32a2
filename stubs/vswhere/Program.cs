// Stand-in for vswhere.exe, the Visual Studio locator, which this machine lacks.
// It takes the arguments that VSInfoDiscovery passes ("-format value -property installationPath
// -version [N,M)" and, at times, "-prerelease") and prints, one a line, the installation path of each
// install in vswhere.txt beside itself whose version lies in the range; prerelease installs only with
// -prerelease. Each line of vswhere.txt is: version, "release" or "prerelease", installation path.
using System;
using System.IO;

static class Program {
    static void Main(string[] args) {
        var range = args[Array.IndexOf(args, "-version") + 1];
        var bounds = range.Substring(1, range.Length - 2).Split(',');
        var from = ParseVersion(bounds[0]);
        var to = ParseVersion(bounds[1]);
        var includePreRelease = Array.IndexOf(args, "-prerelease") >= 0;

        foreach(var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vswhere.txt"))) {
            var fields = line.Split(new[] { ' ' }, 3);
            if(fields.Length < 3) continue;
            var version = ParseVersion(fields[0]);
            var inRange = (range[0] == '[' ? version >= from : version > from)
                && (range[range.Length - 1] == ']' ? version <= to : version < to);
            if(inRange && (includePreRelease || fields[1] == "release")) {
                Console.WriteLine(fields[2]);
            }
        }
    }

    // System.Version needs a minor part: "16" is read as 16.0.
    static Version ParseVersion(string text) {
        return new Version(text.Contains(".") ? text : text + ".0");
    }
}
