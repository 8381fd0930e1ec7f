// Stand-in for the product's servers, on loopback only: runs BackendServer until Ctrl+C, packs a file, or
// registers a service for the service control manager stand-in.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Backend
{
    public static class Program
    {
        private const string Usage = "usage: Backend.exe [pack catalog|policy|bloomfilter <input file> <output file>"
            + " | register-service <name> <image path>]";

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
            if (args.Length == 3 && args[0] == "register-service")
            {
                return RegisterService(args[1], args[2]);
            }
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

        /// <summary>
        /// Writes HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt; with ImagePath (the registry that
        /// MONO_REGISTRY_PATH names), as an installed service is known on Windows.
        /// </summary>
        public static int RegisterService(string name, string imagePath)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                {
                    key.SetValue("ImagePath", imagePath);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("register-service: " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
