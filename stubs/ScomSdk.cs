// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.*) and its management server, which
// can't be had here. A management server is a store of alerts in the XML file <serverName>.xml in
// the working folder. Sign-in is not rebuilt: any domain, user and password are accepted.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroupConnectionSettings
    {
        internal readonly string ServerName;

        public ManagementGroupConnectionSettings(string serverName)
        {
            ServerName = serverName;
        }

        public string Domain { get; set; }
        public string UserName { get; set; }
        public SecureString Password { get; set; }
    }

    public class ManagementGroup
    {
        private readonly string serverName;

        public ManagementGroup(string serverName)
        {
            this.serverName = serverName;
            // Unlike the SCOM SDK, whose ManagementGroup connects to the management server here,
            // this stub only loads the server's store file, so an unknown server shows up as a
            // FileNotFoundException.
            OperationalData = new OperationalDataStore(this, serverName);
        }

        public ManagementGroup(ManagementGroupConnectionSettings settings) : this(settings.ServerName)
        {
        }

        public OperationalDataStore OperationalData { get; }

        public override string ToString()
        {
            return serverName;
        }
    }
}

namespace Microsoft.EnterpriseManagement.Common
{
    // The alerts of one management server, read from its XML file when the group connects.
    public class OperationalDataStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<MonitoringAlert>));
        private readonly string path;
        private readonly List<MonitoringAlert> alerts;

        internal OperationalDataStore(ManagementGroup group, string serverName)
        {
            path = serverName + ".xml";
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Management server '" + serverName + "' is not reachable: no store " + path + ".", path);
            }
            using (Stream reader = File.OpenRead(path))
            {
                alerts = (List<MonitoringAlert>)Serializer.Deserialize(reader);
            }
            foreach (MonitoringAlert alert in alerts)
            {
                alert.ManagementGroup = group;
            }
        }

        public ReadOnlyCollection<MonitoringAlert> GetMonitoringAlerts(MonitoringAlertCriteria criteria)
        {
            return alerts.Where(criteria.Matches).ToList().AsReadOnly();
        }

        internal void Save()
        {
            using (Stream writer = File.Create(path))
            {
                Serializer.Serialize(writer, alerts);
            }
        }
    }
}

namespace Microsoft.EnterpriseManagement.Monitoring
{
    // Selects alerts by the one expression the program builds: Id = '<alert id>', each ' doubled.
    public class MonitoringAlertCriteria
    {
        private static readonly Regex IdEquals = new Regex(@"^\s*Id\s*=\s*'((?:[^']|'')*)'\s*$");
        private readonly Guid? id;

        public MonitoringAlertCriteria(string criteria)
        {
            Match match = IdEquals.Match(criteria);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported alert criteria: " + criteria);
            }
            id = Guid.TryParse(match.Groups[1].Value.Replace("''", "'"), out Guid value) ? value : null;
        }

        internal bool Matches(MonitoringAlert alert)
        {
            return alert.Id == id;
        }
    }

    public class MonitoringAlert
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Severity { get; set; }
        public byte ResolutionState { get; set; }
        [XmlIgnore]
        public ManagementGroup ManagementGroup { get; internal set; }
        public Guid ManagementGroupId { get; set; }
        public string MonitoringObjectDisplayName { get; set; }
        public string MonitoringObjectName { get; set; }
        public Guid ClassId { get; set; }
        public string Owner { get; set; }
        public string TicketId { get; set; }
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }
        public string CustomField6 { get; set; }
        public string CustomField7 { get; set; }
        public string CustomField8 { get; set; }
        public string CustomField9 { get; set; }
        public string CustomField10 { get; set; }
        public List<string> History { get; set; } = new List<string>();

        // Writes this alert's changed fields back to the server's store, with the comment in its history.
        public void Update(string historyComment)
        {
            History.Add(historyComment);
            // Save rewrites the whole store with the current values of every alert loaded from it,
            // not only this alert's changes.
            ManagementGroup.OperationalData.Save();
        }
    }
}
