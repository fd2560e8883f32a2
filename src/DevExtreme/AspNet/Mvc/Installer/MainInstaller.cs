/*
 * Exposes an installer whose only child, a VsixInstaller, does the actual work.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace DevExtreme.AspNet.Mvc.Installer {
    [RunInstaller(true)]
    public class MainInstaller : System.Configuration.Install.Installer {
        public MainInstaller() {
            Installers.Add(new VsixInstaller());
        }
    }
}
