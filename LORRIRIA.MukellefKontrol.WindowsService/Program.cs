/*
 * Entry point that passes one MukellefKontrolService to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace LORRIRIA.MukellefKontrol.WindowsService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new MukellefKontrolService() });
        }
    }
}
