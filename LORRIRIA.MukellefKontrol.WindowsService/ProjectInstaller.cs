/*
 * Installer found by installation tools through RunInstaller(true); it registers the service under
 * the same AppConstants.ServiceName the service class uses, running as LocalSystem and starting
 * automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using LORRIRIA.MukellefKontrol.Core.Constants;

namespace LORRIRIA.MukellefKontrol.WindowsService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller _processInstaller;
        private ServiceInstaller _serviceInstaller;

        public ProjectInstaller()
        {
            _processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            _serviceInstaller = new ServiceInstaller
            {
                ServiceName = AppConstants.ServiceName,
                DisplayName = AppConstants.AppDisplayName,
                Description = "Logo ERP cari kartlarını GİB mükellef listesiyle otomatik günceller.",
                StartType = ServiceStartMode.Automatic
            };

            // Both are needed: the process installer supplies the account, the service installer
            // creates the service entry.
            Installers.Add(_processInstaller);
            Installers.Add(_serviceInstaller);
        }
    }
}
