/*
 * A command-line tool that connects to a management group through the
 * Microsoft.EnterpriseManagement SDK, finds alerts by their Id, and either prints one property of
 * each or changes and saves them with a history comment. Main reads positional arguments and can
 * echo them through LogMessageToFile. It then validates them, connects with either the process
 * identity or explicit credentials, queries the alerts and acts on the action string. Actions
 * starting with updateCustom go to setCustomFields. Validation failures and exceptions both print
 * to standard error and end the process with exit code 99.
 */
using System;
using System.IO;
using System.Security;
using System.Collections.ObjectModel;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;

namespace GarleVio
{
    public class GarleVioIntegration
    {     
        /// <summary>
        /// Expects positional arguments in this order: logContext, simpleLogin, server, domain,
        /// user, password, alert Id, action, then a ninth whose meaning depends on the action, plus
        /// an optional update value and owner.
        /// </summary>
        private static void Main(string[] args)
        {
            GarleVioIntegration apScom2007Integration = new GarleVioIntegration();
            try
            {
                ManagementGroup mg;
                // bool.Parse accepts only "true" or "false" in any letter case. Other text, or
                // fewer than nine arguments, throws, and the catch below turns that into exit code
                // 99.
                bool logContext = bool.Parse(args[0]);
                bool simpleLogin = bool.Parse(args[1]);
                string serverName = args[2];
                string domain = args[3];
                string userName = args[4];
                string password = args[5];
                string alertID = args[6];
                string action = args[7];
                string historyComment = null;
                string alertProperty = null;
                string updateValue = null;
                string owner = null;

                    // For getAlertProperty the ninth argument names the property to read. For
                    // every other action it is the history comment, and the tenth and eleventh
                    // arguments stay null when absent.
                    if (action.Equals("getAlertProperty"))
                    {
                        alertProperty = args[8];
                    }
                    else
                    {
                        historyComment = args[8];

                        if (args.Length > 9)
                        {
                            updateValue = args[9];
                        }
                        if (args.Length > 10)
                        {
                            owner = args[10];
                        }
                    }

                // The password is not among the echoed values, so the log file never receives it.
                if (logContext)
                {
                    apScom2007Integration.LogMessageToFile("Arguments passed to obbeTraSCOMIntegration:");
                    apScom2007Integration.LogMessageToFile("simpleLogin = " + simpleLogin);
                    apScom2007Integration.LogMessageToFile("serverName = " + serverName);
                    apScom2007Integration.LogMessageToFile("domain = " + domain);
                    apScom2007Integration.LogMessageToFile("userName = " + userName);
                    apScom2007Integration.LogMessageToFile("alertID = " + alertID);
                    apScom2007Integration.LogMessageToFile("action = " + action);
                    if (action.Equals("getAlertProperty"))
                    {
                        apScom2007Integration.LogMessageToFile("alertProperty = " + alertProperty);
                    }
                    else
                    {
                        apScom2007Integration.LogMessageToFile("historyComment = " + historyComment);
                        apScom2007Integration.LogMessageToFile("updateValue = " + updateValue);
                        apScom2007Integration.LogMessageToFile("owner = " + owner);
                    }
                }

                // The server name is always required. The domain, user, password, action and
                // action-specific argument are checked only when simpleLogin is false, because
                // simple login ignores the credentials.
                bool misconfigured = serverName == null || serverName.Length <= 0;

                if (!simpleLogin)
                {
                    misconfigured = misconfigured || domain == null || domain.Length <= 0;
                    misconfigured = misconfigured || userName == null || userName.Length <= 0;
                    misconfigured = misconfigured || password == null || password.Length <= 0;
                    misconfigured = misconfigured || action == null || action.Length <= 0;
                    if (action.Equals("getAlertProperty"))
                    {
                        misconfigured = misconfigured || alertProperty == null || alertProperty.Length <= 0;
                    }
                    else
                    {
                        misconfigured = misconfigured || historyComment == null || historyComment.Length <= 0;
                    }

                }

				if (misconfigured)
                {
                    // A non-empty password is shown as asterisks, while a null or empty one is
                    // printed as is, which shows that it was missing.
                    string message = Environment.NewLine +
                        "One of the following is not configured correctly to develop a connection:" +
                        Environment.NewLine + "simpleLogin : " + simpleLogin + Environment.NewLine +
                        "serverName : " + serverName + Environment.NewLine +
                        "domain : " + domain + Environment.NewLine +
                        "userName : " + userName + Environment.NewLine +
                        "password : " + (string.IsNullOrEmpty(password) ? password : "********") + Environment.NewLine +
                        "action : " + action;
                    if (action.Equals("getAlertProperty"))
                    {
                        message += Environment.NewLine + "alertProperty : " + alertProperty;
                    }
                    else
                    {
                        message += Environment.NewLine + "historyComment : " + historyComment;
                    }
                    Console.Error.WriteLine(message);
                    // Uses the same exit code, 99, as the exception handler, so callers see one
                    // failure code for both bad configuration and runtime errors.
                    Environment.Exit(99);
                }
                else
                {                    
                    // Simple login connects as the identity running the process. Otherwise the
                    // plain password is copied character by character into a SecureString, which
                    // the connection settings require.
                    if (simpleLogin)                    
					{
						mg = new ManagementGroup(serverName);
					} 
					else
					{
						ManagementGroupConnectionSettings connectionSettings = new ManagementGroupConnectionSettings(serverName);
						connectionSettings.Domain = domain;
						connectionSettings.UserName = userName;
						SecureString ss = new SecureString();
						foreach (char c in password.ToCharArray())
						{
							ss.AppendChar(c);
						}
						connectionSettings.Password = ss;
						mg = new ManagementGroup(connectionSettings);
					}

                        // Single quotes in the Id are doubled so the value stays one quoted
                        // literal; for example, a'b becomes the criteria Id = 'a''b'.
                        MonitoringAlertCriteria criteria = new MonitoringAlertCriteria("Id = '" + alertID.Replace("'", "''") + "'");

                        ReadOnlyCollection<MonitoringAlert> monitoringAlerts = mg.OperationalData.GetMonitoringAlerts(criteria);

                        if (logContext)
                        {
                            apScom2007Integration.LogMessageToFile("Alert criteria used is Id = '" + alertID + "'");
                            apScom2007Integration.LogMessageToFile("Begin processing alerts");
                        }
                        // When no alert matches, nothing is printed and the process still ends
                        // normally with the success log line. When several alerts match, each one
                        // gets the same action.
                        foreach (MonitoringAlert monitoringAlert in monitoringAlerts)
                        {
                            if (logContext)
                            {
                                apScom2007Integration.LogMessageToFile("");
                                apScom2007Integration.LogMessageToFile("Name: " + monitoringAlert.Name);
                                apScom2007Integration.LogMessageToFile("AlertID: " + monitoringAlert.Id);
                                apScom2007Integration.LogMessageToFile("Description: " + monitoringAlert.Description);
                                apScom2007Integration.LogMessageToFile("Severity: " + monitoringAlert.Severity);
                                apScom2007Integration.LogMessageToFile("Resolution state: " +
                                    monitoringAlert.ResolutionState.ToString());
                                apScom2007Integration.LogMessageToFile("Mgn Grp: " + monitoringAlert.ManagementGroup);
                                apScom2007Integration.LogMessageToFile("Mgn Grp Id: " + monitoringAlert.ManagementGroupId);
                                apScom2007Integration.LogMessageToFile("MonitoringObjectDisplayName: " + monitoringAlert.MonitoringObjectDisplayName);
                                apScom2007Integration.LogMessageToFile("MonitoringObjectName: " + monitoringAlert.MonitoringObjectName);
                                apScom2007Integration.LogMessageToFile("MonitoringClassId: " + monitoringAlert.ClassId);
                            }
                            if (action.Equals("getAlertProperty"))
                            {
                                // The property name must match a public property of the alert
                                // exactly. The value is printed through Console.WriteLine, so a
                                // null value gives an empty line.
                                object result = monitoringAlert.GetType().GetProperty(alertProperty).GetValue(monitoringAlert, null);
                                Console.WriteLine(result);
                            }
                            else
                            {
                                if (action.Equals("updateResolutionState"))
                                {
                                    // byte.Parse limits the state to 0 through 255: "255" is
                                    // accepted, while "256" throws OverflowException and a missing
                                    // value throws ArgumentNullException, both ending in exit code
                                    // 99. Owner changes only when a non-empty owner was given.
                                    monitoringAlert.ResolutionState = byte.Parse(updateValue);
                                    if (owner != null && !owner.Equals(""))
                                    {
                                        monitoringAlert.Owner = owner;
                                    }
                                }
                                else if (action.Equals("updateTicketId"))
                                {
                                    monitoringAlert.TicketId = updateValue;
                                }
                                else if (action.StartsWith("updateCustom"))
                                {
                                    apScom2007Integration.setCustomFields(action, monitoringAlert, updateValue);
                                }
                                // Runs for every action except getAlertProperty, including action
                                // names that match no branch above. Those still call Update with
                                // no field changed.
                                monitoringAlert.Update(historyComment);
                                Console.WriteLine(action + " executed successfully.");
                            }
                        }
                }

                if (logContext)
                {
                    apScom2007Integration.LogMessageToFile("Interaction with SCOM completed successfully.");
                }
            }
            catch (Exception e)
            {
                // Logs to the file first and then to standard error, so the failure is recorded
                // even when the caller discards console output.
                apScom2007Integration.LogMessageToFile("An exception has occurred please review the following message");
                apScom2007Integration.LogMessageToFile(e.ToString());
                Console.Error.WriteLine("An exception has occurred please review the following message:" +
                    Environment.NewLine); Console.Error.WriteLine(e.ToString());
                Environment.Exit(99);            
            }
        }

        /// <summary>
        /// Appends one timestamped line per call, opening and closing the file each time. Each
        /// message is therefore flushed immediately, at the cost of one open and close per line.
        /// </summary>
        public void LogMessageToFile(string msg)
        {
            // The path is relative to the process's current working directory, and the log folder
            // must already exist there for the create and append calls to succeed.
            string fileName = "log/obbeTraSCOMIntegrationLog.txt";
            if(!File.Exists(fileName)) {
                File.Create(fileName).Close();                
            }
            StreamWriter sw = File.AppendText(fileName);

            try
            {
                // The G format uses the current culture's general date and time pattern, and a
                // period is always appended, so the message "Begin processing alerts" is written
                // as the timestamp, a colon and "Begin processing alerts.".
                string logLine = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                sw.WriteLine(logLine);
            }
            finally
            {
                // Closing in finally releases the file handle even when WriteLine throws, so later
                // calls can reopen the file.
                sw.Close();
            }
        }


        /// <summary>
        /// Copies updateValue into the custom field whose number ends the action name, matching
        /// names exactly. Names such as updateCustom0 or updateCustom11 leave the alert unchanged.
        /// It does not save anything itself, because Main calls Update after it returns.
        /// </summary>
        private void setCustomFields(String action, MonitoringAlert alert, string updateValue)
        {
            if (action.Equals("updateCustom1"))
            {
                alert.CustomField1 = updateValue;
            }
            else if (action.Equals("updateCustom2"))
            {
                alert.CustomField2 = updateValue;
            }
            else if (action.Equals("updateCustom3"))
            {
                alert.CustomField3 = updateValue;
            }
            else if (action.Equals("updateCustom4"))
            {
                alert.CustomField4 = updateValue;
            }
            else if (action.Equals("updateCustom5"))
            {
                alert.CustomField5 = updateValue;
            }
            else if (action.Equals("updateCustom6"))
            {
                alert.CustomField6 = updateValue;
            }
            else if (action.Equals("updateCustom7"))
            {
                alert.CustomField7 = updateValue;
            }
            else if (action.Equals("updateCustom8"))
            {
                alert.CustomField8 = updateValue;
            }
            else if (action.Equals("updateCustom9"))
            {
                alert.CustomField9 = updateValue;
            }
            else if (action.Equals("updateCustom10"))
            {
                alert.CustomField10 = updateValue;
            }
        }
    }
}
