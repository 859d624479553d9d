/*
 * Entry point: hands one SyleRen instance to the service control manager, which runs it until
 * stopped.
 */
using System.ServiceProcess;

namespace SyleRen
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new SyleRen() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
