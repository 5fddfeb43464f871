// Stand-in for the cloud state service: StateService.exe PORT APIKEY [PRODUCTSFILE] serves
// https://localhost:PORT/svl/ until it is stopped, printing each request as one line.
using System;
using System.Threading;

namespace StateService
{
    class Program
    {
        static void Main(string[] args)
        {
            StateServer server = new StateServer(Convert.ToInt32(args[0]), args[1], args.Length > 2 ? args[2] : null);
            server.Start();
            Console.WriteLine("State service listening on https://localhost:" + args[0] + "/svl/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
