// Stand-in for the product's servers, on loopback only: runs BackendServer until Ctrl+C, or packs a file.
using System;
using System.IO;
using System.Threading;

namespace Backend
{
    public static class Program
    {
        private const string Usage = "usage: Backend.exe [pack catalog|policy|bloomfilter <input file> <output file>]";

        public static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                return Run(args);
            }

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

        private static int Run(string[] args)
        {
            if (args.Length != 4 || args[0] != "pack")
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                byte[] packed = Packer.Pack(args[1], File.ReadAllBytes(args[2]));
                string folder = Path.GetDirectoryName(Path.GetFullPath(args[3]));
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(args[3], packed);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("pack: " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
