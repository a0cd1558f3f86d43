using Nop.Core.Infrastructure;
using System;
using System.Timers;

namespace DalmeRen.Plugin.CDN.Licensing
{
    /// <summary>
    /// Represents object for the tasks which should be excuted on application start
    /// </summary>
#pragma warning disable CS0618 // Type or member is obsolete
    public class ValidateStartUp : IStartupTask
#pragma warning restore CS0618 // Type or member is obsolete
    {
        /// <summary>
        /// Checks once right away, then again every 86,400,000 ms (24 hours).
        /// </summary>
        public void Execute()
        {
            var LicenseTimer = new Timer(86400000);
            LicenseTimer.Elapsed += HandleWork;
            LicenseTimer.Enabled = true;
            Validate objLicenseValidator = new Validate();
            objLicenseValidator.SendDataToApi();
        }

        /// <summary>
        /// Creates a new Validate on each tick so that services are resolved again.
        /// </summary>
        private static void HandleWork(object source, ElapsedEventArgs e)
        {
            Validate objLicenseValidator = new Validate();
            objLicenseValidator.SendDataToApi();
        }

        /// <summary>
        /// Gets order of this startup task implementation
        /// </summary>
        public int Order => 0;
    }
}
