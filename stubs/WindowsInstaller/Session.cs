// Stand-in for Microsoft.Deployment.WindowsInstaller.Session (Windows Installer, which loads the
// custom actions and does not run here): the installer's property table, its log and the
// CustomActionData property a deferred action reads. The host that creates it owns both.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public sealed class Session
    {
        private readonly IDictionary<string, string> properties;
        private readonly TextWriter log;

        public Session(IDictionary<string, string> properties, TextWriter log)
        {
            this.properties = properties ?? throw new ArgumentNullException(nameof(properties));
            this.log = log ?? TextWriter.Null;
        }

        /// <summary>An unset property reads as the empty string, as in the installer.</summary>
        public string this[string property]
        {
            get { return properties.TryGetValue(property, out var value) && value != null ? value : string.Empty; }
            set { properties[property] = value; }
        }

        /// <summary>A deferred action's data is the value of its CustomActionData property.</summary>
        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Log(string format, params object[] args)
        {
            log.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
