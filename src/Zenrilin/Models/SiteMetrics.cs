/*
 * Records facts about the running host. Until CollectSiteMetrics is called, the string properties
 * are null and Containerized is false. Each call overwrites all five from the runtime, the current
 * culture, an environment variable and application settings.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Zenrilin.Models
{
    public class SiteMetrics
    {
        public string CpuArchitecture { get; set; }

        public string OperatingSystem { get; set; }

        public string CurrentCulture { get; set; }

        public bool Containerized { get; set; }

        public string HostId { get; set; }

        public void CollectSiteMetrics()
        {
            CpuArchitecture = RuntimeInformation.ProcessArchitecture.ToString();
            CurrentCulture = CultureInfo.CurrentCulture.ToString();
            OperatingSystem = RuntimeInformation.OSDescription;

            // Only the exact lowercase string "true" counts, so a missing variable, "True" or "1"
            // all give false.
            Containerized = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

            HostId = ApplicationSettings.SelfHostingHostId;
        }
    }
}
