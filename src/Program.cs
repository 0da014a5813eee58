/*
 * Entry point: hands the single service instance to ServiceBase.Run, which blocks until the
 * service stops.
 */
using System.ServiceProcess;

namespace LanroRo
{
    internal static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new MantraAVDMService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
