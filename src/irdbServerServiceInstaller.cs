/*
 * Registers the program as a Windows service at install time. Installer tools find this class
 * through RunInstaller(true), then apply the process installer, which sets the LocalSystem
 * account, and the service installer, which sets automatic start, the name and the description.
 */
namespace irdbServer
{
    using System.Configuration.Install;
    using System.ServiceProcess;
    using System.ComponentModel;

    [RunInstaller(true)]
    public class irdbServerServiceInstaller : Installer
    {
        ServiceInstaller serviceInstaller1;
        ServiceInstaller serviceInstaller2;
        ServiceProcessInstaller processInstaller;

        public irdbServerServiceInstaller()
        {
            processInstaller = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            // Service will run under system account
            processInstaller.Account = ServiceAccount.LocalSystem;

            // Service will have Start Type of Automatic
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            // The service manager identifies the service by this name, which is set separately
            // from the ServiceName that Program assigns.
            serviceInstaller1.ServiceName = "IRDB Server";

            // Server will have the following description
            serviceInstaller1.Description = "Runs as the IRDB Server, where your data is stored in memory.";

            Installers.Add(serviceInstaller1);

            Installers.Add(processInstaller);
        }
    }
}
