/*
 * Checks the program end to end by starting GarleVioIntegration.dll under dotnet in a fresh
 * temporary folder, against a copy of the sample alert store, and reading its exit code, standard
 * output and standard error. Run passes the program's positional arguments in order: a logging
 * flag, a simple-login flag, server, domain, user, password, alert id, action, then the comment or
 * property name, an update value and an owner. Simple fills the first seven for the sample disk
 * alert under simple login. Get reads one property back through the program itself, so each update
 * is checked by a second run against the same store file. xUnit builds a new instance for each
 * test, and Dispose deletes its folder, so tests share no store or log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GarleVio.Tests
{
    // Runs the built program in its own process, as its users do, in a scratch folder
    // holding log/ and a copy of the sample store scom01.xml.
    public class GarleVioIntegrationTests : IDisposable
    {
        /// <summary>
        /// The alert the tests read and change; in the sample store its CustomField2 is
        /// datacenter-south, its owner CONTOSO\dba, its ticket INC0042 and its resolution state
        /// 249.
        /// </summary>
        private const string DiskAlert = "9b3d7e21-5c4a-4f80-b6d2-8e1a0c3f7d02";
        private readonly string folder = Directory.CreateTempSubdirectory("garlevio").FullName;

        public GarleVioIntegrationTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "log"));
            // The store must be named after the server argument scom01, because the program finds
            // it in its working folder, which Run sets to this folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "scom01.xml"), Store);
        }

        private string Store => Path.Combine(folder, "scom01.xml");

        private string Log => Path.Combine(folder, "log", "obbeTraSCOMIntegrationLog.txt");

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private (int Code, string Out, string Error) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GarleVioIntegration.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // Standard error is drained asynchronously while standard output is read to its end,
            // so a child that fills the error pipe cannot stall while the test waits on output.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        private (int Code, string Out, string Error) Simple(string action, params string[] rest)
        {
            // Simple login with empty domain, user and password; the action's own arguments follow
            // the alert id.
            return Run(["false", "true", "scom01", "", "", "", DiskAlert, action, .. rest]);
        }

        private string Get(string property)
        {
            return Simple("getAlertProperty", property).Out;
        }

        [Fact]
        public void GetAlertPropertyPrintsThatPropertyOfTheAlertWithThatId()
        {
            Assert.Equal((0, "datacenter-south", ""), Simple("getAlertProperty", "CustomField2"));
            // An id that no alert in the store has gives empty output and exit code 0, not an
            // error.
            Assert.Equal((0, "", ""), Run("false", "true", "scom01", "", "", "", Guid.Empty.ToString(), "getAlertProperty", "Name"));
        }

        [Fact]
        public void UpdateResolutionStateSetsTheStateAndTheOwnerWhenOneIsGiven()
        {
            Assert.Equal((0, "updateResolutionState executed successfully.", ""), Simple("updateResolutionState", "Seen", "1"));
            Assert.Equal("1", Get("ResolutionState"));
            // With no owner argument the owner keeps its sample value.
            Assert.Equal("CONTOSO\\dba", Get("Owner"));

            Simple("updateResolutionState", "Taken by ops", "255", "CONTOSO\\ops");
            Assert.Equal("255", Get("ResolutionState"));
            Assert.Equal("CONTOSO\\ops", Get("Owner"));
            // Both comments stay in the alert's history, which the store serializes as string
            // elements.
            Assert.Contains("<string>Seen</string>", File.ReadAllText(Store));
            Assert.Contains("<string>Taken by ops</string>", File.ReadAllText(Store));
        }

        [Fact]
        public void UpdateTicketIdSetsTheTicketId()
        {
            Assert.Equal((0, "updateTicketId executed successfully.", ""), Simple("updateTicketId", "Filed", "INC0099"));
            Assert.Equal("INC0099", Get("TicketId"));
        }

        [Fact]
        public void UpdateCustomSetsThatCustomField()
        {
            for (int n = 1; n <= 10; n++)
            {
                // Each action updateCustomN writes only its matching CustomFieldN, checked for all
                // ten after every write.
                Assert.Equal((0, "updateCustom" + n + " executed successfully.", ""), Simple("updateCustom" + n, "Tagged", "value" + n));
            }
            for (int n = 1; n <= 10; n++)
            {
                Assert.Equal("value" + n, Get("CustomField" + n));
            }
        }

        [Fact]
        public void AnyOtherActionAddsTheCommentAlone()
        {
            // The state and owner arguments are passed but ignored for an action that is not an
            // update action, so the state stays 249 and the owner CONTOSO\dba.
            Assert.Equal((0, "addComment executed successfully.", ""), Simple("addComment", "Looked at it", "1", "CONTOSO\\ops"));
            Assert.Equal("249", Get("ResolutionState"));
            Assert.Equal("CONTOSO\\dba", Get("Owner"));
            Assert.Contains("<string>Looked at it</string>", File.ReadAllText(Store));
        }

        [Fact]
        public void FullLoginReadsTheAlert()
        {
            Assert.Equal((0, "Logical Disk Free Space is low", ""),
                Run("false", "false", "scom01", "CONTOSO", "ops", "secret", DiskAlert, "getAlertProperty", "Name"));
        }

        [Theory]
        [InlineData("true", "", "CONTOSO", "getAlertProperty", "Name")]
        [InlineData("false", "scom01", "", "getAlertProperty", "Name")]
        [InlineData("false", "scom01", "CONTOSO", "getAlertProperty", "")]
        [InlineData("false", "scom01", "CONTOSO", "updateTicketId", "")]
        public void SettingsCheckRefusesAnEmptySettingAndMasksThePassword(string simpleLogin, string server, string domain, string action, string commentOrProperty)
        {
            // Each row blanks one required setting: the server under simple login, the domain
            // under full login, or the comment or property for a read and for an update.
            var result = Run("false", simpleLogin, server, domain, "ops", "secret", DiskAlert, action, commentOrProperty, "INC0099");

            Assert.Equal(99, result.Code);
            Assert.Contains("One of the following is not configured correctly", result.Error);
            Assert.Contains("password : ********", result.Error);
            Assert.DoesNotContain("secret", result.Error);
            // The ticket keeps its sample INC0042, so the settings check stops the program before
            // it writes the store.
            Assert.Equal("INC0042", Get("TicketId"));
        }

        [Fact]
        public void LogContextTracesTheArgumentsAndTheAlertButNeverThePassword()
        {
            Get("Name");
            // A first argument of false writes no log on success.
            Assert.False(File.Exists(Log));

            // A first argument of true traces the arguments and the alert to the log.
            Run("true", "false", "scom01", "CONTOSO", "ops", "secret", DiskAlert, "updateTicketId", "Filed", "INC0099");
            string log = File.ReadAllText(Log);
            Assert.Contains("userName = ops.", log);
            Assert.Contains("updateValue = INC0099.", log);
            Assert.Contains("Name: Logical Disk Free Space is low.", log);
            Assert.Contains("Interaction with SCOM completed successfully.", log);
            Assert.DoesNotContain("secret", log);
        }

        [Theory]
        [InlineData("scom02", "getAlertProperty", "Name", "", "FileNotFoundException: Management server 'scom02'")]
        [InlineData("scom01", "getAlertProperty", "Owners", "", "NullReferenceException")]
        [InlineData("scom01", "updateResolutionState", "Closed", "300", "OverflowException")]
        public void FailuresGoToStandardErrorAndTheLogWithExitCode99(string server, string action, string commentOrProperty, string updateValue, string exception)
        {
            // Rows cover a server with no store file, a property the alert lacks, and a resolution
            // state of 300, which does not fit the byte range 0 to 255.
            var result = Run("false", "true", server, "", "", "", DiskAlert, action, commentOrProperty, updateValue);

            Assert.Equal(99, result.Code);
            Assert.Contains(exception, result.Error);
            // Failures reach the log even with the first argument false, unlike the success trace.
            Assert.Contains(exception, File.ReadAllText(Log));
            // The state keeps its sample 249, so a failing run changes nothing in the store.
            Assert.Equal("249", Get("ResolutionState"));
        }
    }
}
