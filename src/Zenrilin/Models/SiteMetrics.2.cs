/*
 * Gathers a snapshot of the running environment: process architecture, OS description, current
 * culture, whether it runs in a container, and the self-hosting host id.
 */
using System;

namespace Zenrilin.Models
{
    public class SiteMetrics
    {
        public string? CpuArchitecture { get; set; }
        public string? OperatingSystem { get; set; }
        public string? CurrentCulture { get; set; }
        public bool Containerized { get; set; }
        public string? HostId { get; set; }

        /// <summary>
        /// Fills every property; until it is called they keep their defaults of null and false.
        /// </summary>
        public void CollectSiteMetrics()
        {
            CpuArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
            CurrentCulture = System.Globalization.CultureInfo.CurrentCulture.ToString();
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            // True only when the variable is exactly the lowercase string "true"; an unset
            // variable or any other value gives false.
            Containerized = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
            HostId = ApplicationSettings.SelfHostingHostId;
        }
    }
}
