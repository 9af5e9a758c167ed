using System.ServiceProcess;

namespace BRARENEX.Service.AutoUpdate
{
    internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		private static void Main()
		{
            // Registers the single update service with the Service Control Manager; Run blocks
            // until the service stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AutoUpdateService()
            };
            ServiceBase.Run(ServicesToRun);
        }
	}
}
