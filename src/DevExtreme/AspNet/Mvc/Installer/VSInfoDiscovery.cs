/*
 * Finds the Visual Studio installations to target: the 14.0 entry from the registry, all 15.x
 * instances reported by vswhere, and 16.x and 17.x instances, prereleases included, from vswhere
 * only. For 15.x the registry entry is used only when vswhere.exe is absent. A registry entry may
 * carry a null path when no value exists, and VsixInstaller skips any entry without a devenv.exe.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System;

namespace DevExtreme.AspNet.Mvc.Installer {
    static class VSInfoDiscovery {
        /// <summary>
        /// The 14.0 entry is always produced, even when that version is not installed; its path is
        /// then null.
        /// </summary>
        public static IEnumerable<VSInfo> EnumerateApplicableVisualStudios() {
            return new[] { CreateVSInfoFromVersion(VSInfo.V2015) }
                .Concat(EnumerateApplicableVisualStudios2017())
                .Concat(EnumerateApplicableVisualStudios2019())
                .Concat(EnumerateApplicableVisualStudios2022());
        }

        static IEnumerable<VSInfo> EnumerateApplicableVisualStudios2017() {
            // Null from vswhere means the tool is absent and falls back to one registry entry for
            // 15.0; an empty listing yields no instances and no fallback.
            var paths = ReadInstallPathsFromVsWhere(15, includePreRelease: false);
            if(paths != null) {
                return paths.Select(path => new VSInfo(VSInfo.V2017, path));
            }

            return new[] { CreateVSInfoFromVersion(VSInfo.V2017) };
        }

        /// <summary>
        /// Without vswhere, 16.x contributes nothing; there is no registry fallback.
        /// </summary>
        static IEnumerable<VSInfo> EnumerateApplicableVisualStudios2019() {
            var paths = ReadInstallPathsFromVsWhere(16, includePreRelease: true);
            if(paths != null) {
                return paths.Select(p => new VSInfo(VSInfo.V2019, p));
            }
            return new VSInfo[0];
        }
        static IEnumerable<VSInfo> EnumerateApplicableVisualStudios2022() {
            var paths = ReadInstallPathsFromVsWhere(17, includePreRelease: true);
            if(paths != null) {
                return paths.Select(p => new VSInfo(VSInfo.V2022, p));
            }
            return new VSInfo[0];
        }

        static VSInfo CreateVSInfoFromVersion(
            string version
        ) {
            return new VSInfo(version, ReadInstallPathFromRegistry(version));
        }

        /// <summary>
        /// Queries a half-open range covering one major version, e.g. 16 gives "-version [16,17)",
        /// printing only installationPath, one per line. Returns null when vswhere.exe is not at
        /// its fixed Program Files (x86) location; otherwise every output line becomes a path,
        /// possibly none.
        /// </summary>
        static IEnumerable<string> ReadInstallPathsFromVsWhere(int majorVersion, bool includePreRelease) {
            // NOTE: https://github.com/Microsoft/vswhere/wiki/Find-VC

            var vswhere = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                @"Microsoft Visual Studio\Installer\vswhere.exe"
            );

            if(!File.Exists(vswhere)) return null;

            var arguments = string.Format(
                "-format value -property installationPath -version [{0},{1})",
                majorVersion,
                1 + majorVersion
            );

            if(includePreRelease) {
                arguments += " -prerelease";
            }

            var paths = new List<string>();

            var processInfo = new ProcessStartInfo {
                FileName = vswhere,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using(var process = Process.Start(processInfo)) {
                process.WaitForExit();

                while(!process.StandardOutput.EndOfStream) {
                    paths.Add(process.StandardOutput.ReadLine());
                }
            }

            return paths;
        }

        /// <summary>
        /// Looks up the version string, e.g. "14.0", as a value name under the SxS\VS7 key; null
        /// when the key or value is missing, and the cast throws if the value is not a string.
        /// </summary>
        static string ReadInstallPathFromRegistry(string version) {
            using(var rk = GetInstalledVisualStudioRegistryKey()) {
                return rk == null ? null : (string)rk.GetValue(version);
            }
        }

        /// <summary>
        /// The WOW6432Node path is tried first, then the plain SOFTWARE path; the caller disposes
        /// the returned key.
        /// </summary>
        static RegistryKey GetInstalledVisualStudioRegistryKey() {
            var REG_KEY = @"Microsoft\VisualStudio\SxS\VS7";
            return
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\" + REG_KEY) ??
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + REG_KEY);
        }
    }
}
