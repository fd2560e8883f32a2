/*
 * Installs the extension into each discovered Visual Studio instance whose devenv.exe exists,
 * building one copy helper per instance on first use. Install extracts the VSIX matching each
 * instance's version from beside this assembly, while Rollback and Uninstall remove the extension
 * folder from every instance.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DevExpress.Internal;

namespace DevExtreme.AspNet.Mvc.Installer {
    class VsixInstaller : System.Configuration.Install.Installer {
        bool _initialized;
        IList<ExtensionXCopyHelper> _xcopyHelpers = new List<ExtensionXCopyHelper>();

        public override void Install(IDictionary stateSaver) {
            base.Install(stateSaver);

            EnsureInitialized();
            foreach(var x in _xcopyHelpers) {
                x.Install(GetSourceVsixPath(x.VsVersion));
            }
        }

        public override void Rollback(IDictionary savedState) {
            base.Rollback(savedState);

            EnsureInitialized();
            foreach(var x in _xcopyHelpers) {
                x.Uninstall();
            }
        }

        public override void Uninstall(IDictionary savedState) {
            base.Uninstall(savedState);

            EnsureInitialized();
            foreach(var x in _xcopyHelpers) {
                x.Uninstall();
            }
        }

        /// <summary>
        /// Version 17.0 takes the file with the ".VS2022" suffix; every other version uses the
        /// unsuffixed file in the same folder as this assembly.
        /// </summary>
        string GetSourceVsixPath(string vsVersion) {
            var vs2022Suffix = vsVersion == VSInfo.V2022 ? ".VS2022" : "";
            var fileName = string.Format("DevExtreme.AspNet.Mvc.VisualStudio{0}.vsix", vs2022Suffix);
            return Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                fileName
            );
        }

        void Log(string message) {
            Context.LogMessage("DevExtreme.AspNet.Mvc\t" + message);
        }

        /// <summary>
        /// Discovery runs once per installer instance and later calls reuse the list. Each folder
        /// name appends the major version, e.g. "_23.2".
        /// </summary>
        void EnsureInitialized() {
            if(_initialized) return;

            foreach(var vs in VSInfoDiscovery.EnumerateApplicableVisualStudios()) {
                if(!File.Exists(vs.GetDevEnvExePath())) {
                    Log("Skipping non-existing Visual Studio " + vs);
                    continue;
                }

                _xcopyHelpers.Add(new ExtensionXCopyHelper(vs, "DevExtreme.AspNet.Mvc_" + AssemblyInfo.MajorVersion, msg => Log(msg)));
            }

            _initialized = true;
        }
    }
}
