/*
 * Pairs a Visual Studio version string with its install root and derives the IDE folder and
 * devenv.exe path from it. GetDevEnvDirectory returns null when the root folder is missing or
 * null, and GetDevEnvExePath returns null when the IDE folder is missing, so a caller must check
 * the result before using it as a path.
 */
using System.IO;

namespace DevExtreme.AspNet.Mvc.Installer {
    class VSInfo {
        public const string V2015 = "14.0";
        public const string V2017 = "15.0";
        public const string V2019 = "16.0";
        public const string V2022 = "17.0";

        readonly string _version;
        readonly string _path;

        public VSInfo(string version, string path) {
            _version = version;
            _path = path;
        }

        public string Version {
            get { return _version; }
        }

        public string GetDevEnvDirectory() {
            if(!Directory.Exists(_path)) return null;
            return Path.Combine(_path, "Common7", "IDE");
        }

        public string GetDevEnvExePath() {
            var ide = GetDevEnvDirectory();
            if(!Directory.Exists(ide)) return null;
            return Path.Combine(ide, "devenv.exe");
        }

        public override string ToString() {
            return string.Format("(version: '{0}', path: '{1}')", _version, _path);
        }
    }
}
