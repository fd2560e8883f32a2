/*
 * Installs or removes an unpacked copy of a VSIX archive in one Visual Studio instance's
 * Extensions folder by copying files directly. Install clears any per-user registry entry that
 * queues this folder for deletion and wipes the old folder. It then extracts the archive, renames
 * directories whose names hold "%20", prunes templates and DLLs that do not suit the instance's
 * major version, and zips some project template folders. Finally it touches the
 * configuration-changed marker file. Uninstall only deletes the folder and touches the marker, and
 * all paths are fixed in the constructor for that one instance.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DevExtreme.AspNet.Mvc.Installer {
    class ExtensionXCopyHelper {
        /// <summary>
        /// VsVersion keeps the raw string, e.g. "16.0", because it forms a registry path segment;
        /// VsVersionObject parses it so Major can be compared (16 for "16.0").
        /// </summary>
        public readonly string VsVersion;
        public readonly Version VsVersionObject;

        string _extensionName;
        Action<string> _logger;
        string _extensionPath;
        string _configChangedFilePath;

        /// <summary>
        /// new Version throws if vs.Version is not a dotted number; the extension folder is
        /// Extensions\&lt;extensionName&gt; under the IDE folder, and the marker file sits directly
        /// in Extensions.
        /// </summary>
        public ExtensionXCopyHelper(VSInfo vs, string extensionName, Action<string> logger) {
            VsVersion = vs.Version;
            VsVersionObject = new Version(vs.Version);
            _extensionName = extensionName;
            _logger = logger;

            var extensionsRootPath = Path.Combine(vs.GetDevEnvDirectory(), "Extensions");
            _extensionPath = Path.Combine(extensionsRootPath, _extensionName);
            _configChangedFilePath = Path.Combine(extensionsRootPath, "extensions.configurationchanged");
        }

        /// <summary>
        /// The old folder must be gone before extraction because ExtractToDirectory throws when a
        /// target file already exists.
        /// </summary>
        public void Install(string sourceVsixPath) {
            RemovePendingDeletions();
            DeleteFiles();

            using(var archive = ZipFile.OpenRead(sourceVsixPath)) {
                _logger("Extract " + sourceVsixPath + " to " + _extensionPath);
                archive.ExtractToDirectory(_extensionPath);
            }

            // Runs before CreateProjectTemplateZIPs, whose folder paths such as ".Net Core"
            // contain plain spaces and would not match an undecoded "%20" name.
            DecodeSpaces();

            DeleteUnsuitableTemplates();
            DeleteUnsuitableDLLs();
            CreateProjectTemplateZIPs();

            NotifyConfigChanged();
        }

        /// <summary>
        /// Only for major version 16, every CSharpWeb_*.zip and DevExtreme_*.zip anywhere under the
        /// extension folder is removed; other versions keep them.
        /// </summary>
        void DeleteUnsuitableTemplates() {
            if(VsVersionObject.Major == 16) {
                SafeDeleteRecursive("CSharpWeb_*.zip");
                SafeDeleteRecursive("DevExtreme_*.zip");
            }
        }

        /// <summary>
        /// Below major 16 (e.g. 14 or 15) the scaffolding DLL built for 16.9 is deleted; 16 and up
        /// keep it.
        /// </summary>
        void DeleteUnsuitableDLLs() {
            if(VsVersionObject.Major < 16) {
                SafeDeleteRecursive("DevExtreme.AspNet.Mvc.Scaffolding.VS16.9.dll");
            }
        }

        /// <summary>
        /// Searches all subdirectories for the pattern; a file that fails to delete is logged and
        /// skipped, so the remaining matches are still attempted.
        /// </summary>
        void SafeDeleteRecursive(string namePattern) {
            var files = Directory.GetFiles(_extensionPath, namePattern, SearchOption.AllDirectories);
            if(files == null) return;

            foreach(var path in files) {
                try {
                    File.Delete(path);
                } catch(Exception e) {
                    _logger(e.Message);
                }
            }
        }

        /// <summary>
        /// From major 17 up, each listed folder is packed into a sibling zip with its contents at
        /// the zip root, e.g. ...\CSharpMvc5App becomes ...\CSharpMvc5App.zip. A missing folder or
        /// an existing zip is skipped, so a zip already in the archive is kept, and an error on one
        /// folder is logged without stopping the others.
        /// </summary>
        void CreateProjectTemplateZIPs() {
            if(VsVersionObject.Major < 17) return;

            var templateRelativeFolderPaths = new[] {
                "CSharp\\Web\\1033\\CSharpMvc5App",
                "CSharp\\.Net Core\\1033\\CSharpAspNetCoreApp",
                "VisualBasic\\Web\\1033\\VBasicMvc5App"
            };

            foreach(var relPath in templateRelativeFolderPaths) {
                var folderPath = Path.Combine(_extensionPath, "ProjectTemplates", relPath);
                var zipPath = folderPath + ".zip";

                if(!Directory.Exists(folderPath)) continue;
                if(File.Exists(zipPath)) continue;

                try {
                    ZipFile.CreateFromDirectory(folderPath, zipPath, CompressionLevel.Fastest, includeBaseDirectory: false);
                } catch(Exception e) {
                    _logger(string.Format("{0} for {1} error: {2}", nameof(CreateProjectTemplateZIPs), relPath, e.Message));
                }
            }
        }

        public void Uninstall() {
            DeleteFiles();
            NotifyConfigChanged();
        }

        /// <summary>
        /// Unlike the per-file deletes, a failure here is not caught and reaches the caller.
        /// </summary>
        void DeleteFiles() {
            if(Directory.Exists(_extensionPath)) {
                _logger("Delete " + _extensionPath);
                Directory.Delete(_extensionPath, recursive: true);
            }
        }

        /// <summary>
        /// Only updates the write time of an existing marker; the file is never created here.
        /// </summary>
        void NotifyConfigChanged() {
            if(File.Exists(_configChangedFilePath)) {
                _logger("Touch " + _configChangedFilePath);
                File.SetLastWriteTime(_configChangedFilePath, DateTime.Now);
            }
        }

        /// <summary>
        /// Each string value whose path, with trailing backslashes trimmed, equals the extension
        /// folder ignoring case is deleted, e.g. "...\Extensions\Name\" matches. Non-string values
        /// and other paths stay; a missing key means nothing happens.
        /// </summary>
        void RemovePendingDeletions() {
            using(var pendingDeletedKey = OpenPendingDeletionsKey()) {
                if(pendingDeletedKey == null) return;
                foreach(var valueName in pendingDeletedKey.GetValueNames()) {
                    var deletedPath = pendingDeletedKey.GetValue(valueName) as string;
                    if(deletedPath != null) {
                        deletedPath = deletedPath.TrimEnd('\\');
                        if(string.Compare(deletedPath, _extensionPath, ignoreCase: true) == 0) {
                            _logger("Remove " + valueName + " from " + pendingDeletedKey);
                            pendingDeletedKey.DeleteValue(valueName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the path from the raw version string, e.g.
        /// Software\Microsoft\VisualStudio\16.0\ExtensionManager\PendingDeletions under HKCU, and
        /// yields null when the key is absent.
        /// </summary>
        RegistryKey OpenPendingDeletionsKey() {
            var path = "Software\\Microsoft\\VisualStudio\\" + VsVersion + "\\ExtensionManager\\PendingDeletions";
            return Registry.CurrentUser.OpenSubKey(path, writable: true);
        }

        /// <summary>
        /// Collects every entry below the extension folder whose own name contains "%20", longest
        /// path first.
        /// </summary>
        void DecodeSpaces() {
            var pathsWithEncodedSpaces = Directory.EnumerateFileSystemEntries(_extensionPath, "*", SearchOption.AllDirectories)
                .Where(path => Path.GetFileName(path).Contains("%20"))
                .OrderByDescending(path => path.Length)
                .ToArray();

            foreach(var path in pathsWithEncodedSpaces) {
                // Only directories are renamed; files whose names contain %20 are left as they
                // are. Example: "My%20App" becomes "My App". Deeper paths come first, so a folder is
                // renamed before the folder that holds it, and only its own name changes.
                if(Directory.Exists(path)) {
                    try {
                        Directory.Move(path, Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(path).Replace("%20", " ")));
                    } catch(Exception e) {
                        _logger(e.Message + " path = " + path);
                    }
                }
            }
        }
    }
}
