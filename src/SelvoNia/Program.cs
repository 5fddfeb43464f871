using SelvoNia.CCUx;
using SelvoNia.Utils;

namespace SelvoNia
{
    class Program
    {
        /// <summary>
        /// One run is one session: read the arguments, collect what is known of the PC, run the
        /// session until Quit or timeout, then send the usage report.
        /// </summary>
        static void Main(string[] args)
        {
            CommandLineParser.Parse(args);
            SysInfo.CollectSystemInfo();
            PSDRAssemblyLoader.Load();
            CCUxUtil.Start();
            IISReport.SendReport();
        }
    }
}
