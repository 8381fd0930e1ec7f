// Stand-in for the product's servers, on loopback only: runs BackendServer until Ctrl+C.
using System;
using System.Threading;

namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string portText = Environment.GetEnvironmentVariable("BACKEND_PORT");
            int port = string.IsNullOrEmpty(portText) ? 8380 : int.Parse(portText);
            string dataFolder = Environment.GetEnvironmentVariable("BACKEND_DATA_DIR");
            if (string.IsNullOrEmpty(dataFolder))
            {
                dataFolder = "./backend-data";
            }

            using (var stop = new ManualResetEvent(false))
            using (var server = new BackendServer(port, dataFolder))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                server.Start();
                Console.WriteLine("Backend listening on http://127.0.0.1:" + port + "/");
                Console.Out.Flush();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
