// Stand-in for the maker's utility library: an application entry of a scan stats log.
using System;

namespace Belrabex.Utilities.Logging.StatsLog
{
    [Serializable]
    public class App
    {
        public App()
        {
        }

        public App(Guid id, string name, string version, string status)
        {
            Id = id;
            Name = name;
            Version = version;
            Status = status;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string Status { get; set; }
    }
}
