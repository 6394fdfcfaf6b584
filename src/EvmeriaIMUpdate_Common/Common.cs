/*
 * Carries out the steps of an update run on a Windows machine: it reads identity values from the
 * registry, loads an XML release config, downloads files, drives services through sc, sets up SQL
 * Server and PostgreSQL, edits config files and reports results to a web service. Every public
 * step returns a LoggingObjCollection, either alone or as Item2 of a Tuple whose Item1 is the
 * value the caller uses next, so callers can merge results with AddRange and then look for failed
 * entries. All release-specific data comes from the XDocument that readXMLconfig loads. Steps find
 * their release in it through getRelease and releaseFiles, keyed by the type that checkVersion
 * returns, so readXMLconfig and checkVersion come first. Most steps catch their exceptions and
 * turn them into entries with Success false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;

namespace EvmeriaIMUpdate_Common
{
    /// <summary>
    /// Every step of the IM updates. Each member returns its log entries in a LoggingObjCollection
    /// (with a value in a Tuple where the caller needs one); a failure is an entry with Success false.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// One log entry. EventStr names the step or the object it touched, and MessageStr holds
        /// the text. In this class every entry with Success false also has ReturnToDash true, and a
        /// few facts that succeed, such as NatCode and MachineName, set ReturnToDash too.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr;
            public string MessageStr;
            public bool Success;
            public bool ReturnToDash;
        }

        /// <summary>
        /// A list of entries whose extra Add overload returns the collection itself. A method can
        /// therefore build an entry and return the collection in one expression, as in return
        /// col.Add(...), or chain several adds.
        /// </summary>
        public class LoggingObjCollection : List<LoggingObj>
        {
            public LoggingObjCollection Add(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                // The four arguments map one to one onto the entry's fields. This is an overload
                // next to List.Add, which takes a ready-made LoggingObj.
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash });
                return this;
            }
        }

        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE. readEvmeriaValue reads NatCode, ClinSysID, A3, SQLLogin
        /// and SQLPassword from it, and checkA3Status writes IM_KEYS into it.
        /// </summary>
        private const string EvmeriaKey = @"SOFTWARE\Evmeria";
        /// <summary>
        /// The log file that removeLogFile deletes from the folder it is given.
        /// </summary>
        private const string LogFileName = "EvmeriaIMUpdate.log";
        /// <summary>
        /// Base address for updateProgram. It appends the lowercased release type, a slash and the
        /// exe name to it.
        /// </summary>
        private const string Installers = "https://installers.example/IMWebsite/Installers/";
        // Where a run that has no web reference from its config reports.
        private const string DefaultWebReference = "https://installers.example/IMWebService/IMKeyDelivery.asmx";
        /// <summary>
        /// Setup file name. downloadSQLEXPR2012 appends it to its url, and installSQLEXPR2012 runs
        /// it from the download folder.
        /// </summary>
        private const string SQLExpressSetup = "SQLEXPR_x64_ENU.exe";
        /// <summary>
        /// Named instance used in two places: the SQL Express install passes it as /INSTANCENAME,
        /// and findSQLLogin connects to it as .\APOLLOMED.
        /// </summary>
        private const string SQLInstance = "APOLLOMED";
        private const string EvmeriaShared = @"C:\EvmeriaShared\EvmeriaSoft\";
        private const string Apollosoft = @"C:\Program Files (x86)\Apollosoft\";
        /// <summary>
        /// SQLSuite folder. It is the install target, the place for SQSHosts.ini, and the path
        /// isSQLSuiteInstalled checks.
        /// </summary>
        private const string SQLSuiteFolder = Apollosoft + "SQLSuite";
        /// <summary>
        /// Service that restartPostGres stops and starts so that changes to postgresql.conf take
        /// effect.
        /// </summary>
        private const string PostgresService = "postgresql-x64-9.6";
        private const string PostgresConf = @"C:\Program Files\PostgreSQL\9.6\data\postgresql.conf";
        /// <summary>
        /// Used by runPostGresSQLcmdWithResult. It names the same acrweb database on port 5432 that
        /// OLDrunPostGresSQL gives to psql.
        /// </summary>
        private const string PostgresConnection = "Host=localhost;Port=5432;Username=postgres;Database=acrweb";
        // The LETO settings that updatePostgresqlConf writes into postgresql.conf.
        private static readonly string[] LetoPostgresSettings = { "max_connections = 200", "shared_buffers = 512MB", "work_mem = 16MB" };

        // Windows paths stay as written; elsewhere their backslashes become the system's separator.
        private static string localPath(string path)
        {
            // On Windows the separator is already a backslash, so paths pass through unchanged.
            // Elsewhere C:\EvmeriaSupport becomes C:/EvmeriaSupport.
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns null when the key or the value is missing. Callers turn that into "unknown", 0
        /// or an empty string, depending on how they convert it.
        /// </summary>
        private static object readEvmeriaValue(string name)
        {
            // OpenSubKey gives null for a missing key, which the next line checks before it calls
            // GetValue; the using block closes the key afterwards.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EvmeriaKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        private static XElement getRelease(XDocument Config, string releaseType)
        {
            // The type is compared case-insensitively, so "QA" matches type="qa". When nothing
            // matches, the method returns an empty detached release element, so callers calling
            // Elements on it get an empty sequence instead of a null reference.
            return Config.Descendants("release").FirstOrDefault(r => string.Equals((string)r.Attribute("type"), releaseType, StringComparison.OrdinalIgnoreCase)) ?? new XElement("release");
        }

        // The release's files of one group ("" for those without a group).
        private static IEnumerable<XElement> releaseFiles(XDocument Config, string releaseType, string group)
        {
            // A file with no group attribute counts as group "", so downloadFiles with "" fetches
            // exactly the ungrouped files. Group names are compared exactly and are
            // case-sensitive.
            return getRelease(Config, releaseType).Elements("file").Where(f => ((string)f.Attribute("group") ?? "") == group);
        }

        // Runs a program and waits at most waitMs. Returns the exit code (-1 when it could not run
        // or did not end in time) and what it printed.
        private static Tuple<int, string> runProcess(string fileName, string arguments, int waitMs, string input = null)
        {
            try
            {
                // Output and error are always redirected so they can be returned. Standard input
                // is redirected only when there is input to send, which is how runPsql passes a
                // script.
                ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null, CreateNoWindow = true };
                using (Process process = Process.Start(info))
                {
                    // Both streams are read asynchronously before waiting. This stops a program
                    // that fills one pipe buffer from blocking while this code waits on the other
                    // pipe or on exit.
                    var error = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEndAsync();
                    // Closing standard input marks the end of the input, so a reader such as psql
                    // stops after the last statement instead of waiting for more.
                    if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
                    // When the wait runs out, the program is killed and the caller sees -1, just
                    // as if the program had failed to start.
                    if (!process.WaitForExit(waitMs)) { process.Kill(); return Tuple.Create(-1, "did not end within " + waitMs + " ms"); }
                    // Error text follows the normal output in one trimmed string. A program that
                    // printed nothing gives "", and callers test for that before adding ": ".
                    return Tuple.Create(process.ExitCode, (output.Result + error.Result).Trim());
                }
            }
            catch (Exception e)
            {
                // Covers Process.Start failures, such as a missing program file, which never reach
                // WaitForExit.
                return Tuple.Create(-1, e.Message);
            }
        }

        public static void removeLogFile(string path)
        {
            // Any failure, such as a missing folder or a locked file, is ignored, and no entry is
            // returned.
            try { File.Delete(Path.Combine(path, LogFileName)); } catch { }
        }

        public static Tuple<string, LoggingObjCollection> getNatCode()
        {
            object natCode = readEvmeriaValue("NatCode");
            // When the registry has no value, the caller gets "unknown" and the entry has Success
            // false. The entry has ReturnToDash true in both cases.
            return Tuple.Create(natCode == null ? "unknown" : natCode.ToString(), new LoggingObjCollection().Add("NatCode", natCode == null ? "No NatCode in HKLM\\" + EvmeriaKey : natCode.ToString(), natCode != null, true));
        }

        public static Tuple<int, LoggingObjCollection> getClinSysID()
        {
            int clinSysID;
            // A missing value becomes "" through Convert.ToString, and a non-numeric one also
            // fails to parse. In both cases clinSysID stays 0 and the entry fails.
            bool found = int.TryParse(Convert.ToString(readEvmeriaValue("ClinSysID")), out clinSysID);
            return Tuple.Create(clinSysID, new LoggingObjCollection().Add("ClinSysID", found ? clinSysID.ToString() : "No ClinSysID in HKLM\\" + EvmeriaKey, found, true));
        }

        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            // Only the IDs 21 and 25 get the suffix. For example, 21 gives "Clinical system 21
            // (LETO)" and 5 gives "Clinical system 5".
            string name = "Clinical system " + clinSysID + (clinSysID == 21 || clinSysID == 25 ? " (LETO)" : "");
            return Tuple.Create(name, new LoggingObjCollection().Add("ClinSysName", name, true, false));
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            return Tuple.Create(Environment.UserName, new LoggingObjCollection().Add("UserName", Environment.UserName, true, false));
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            // Unlike the user name, the machine name entry is marked ReturnToDash.
            return Tuple.Create(Environment.MachineName, new LoggingObjCollection().Add("MachineName", Environment.MachineName, true, true));
        }

        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            // SESSIONNAME comes from the process environment, and "unknown" stands in when the
            // variable is not set.
            string session = Environment.GetEnvironmentVariable("SESSIONNAME") ?? "unknown";
            return Tuple.Create(session, new LoggingObjCollection().Add("LMISession", session, true, false));
        }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            // The check uses the current process token, so its result depends on how the process
            // was started, not only on the account.
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // The entry always succeeds. The admin state is only recorded, and the caller decides
            // what to do with Item1.
            return Tuple.Create(admin, new LoggingObjCollection().Add("RanAsAdmin", admin.ToString(), true, false));
        }

        public static void DeleteEvmeriaSupport()
        {
            // Deletes recursively and ignores every failure, including a folder that is already
            // gone.
            try { Directory.Delete(localPath(@"C:\EvmeriaSupport"), true); } catch { }
        }

        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string productName, string configName)
        {
            // The config sits beside the running program and is named configName plus .xml.
            // productName only appears in the log message.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configName + ".xml");
            try
            {
                return Tuple.Create(XDocument.Load(path), new LoggingObjCollection().Add("ConfigXml", productName + " read " + path, true, false));
            }
            catch (Exception e)
            {
                // On failure the caller gets an empty XDocument. Every later lookup through
                // Descendants then finds nothing, so steps log empty results instead of throwing.
                return Tuple.Create(new XDocument(), new LoggingObjCollection().Add("ConfigXml", "Could not read " + path + ": " + e.Message, false, true));
            }
        }

        public static Tuple<string, LoggingObjCollection> checkVersion(string version, XDocument Config, bool QA)
        {
            // The version must match exactly, and the release's qa status must equal QA. With QA
            // true only type="qa" qualifies. With QA false any other type qualifies, including a
            // missing one. For example, version 5.2 with QA false picks type="live" version="5.2"
            // and skips type="qa" version="5.2".
            XElement release = Config.Descendants("release").FirstOrDefault(r => (string)r.Attribute("version") == version && ((string)r.Attribute("type") == "qa") == QA);
            string releaseType = release == null ? "" : (string)release.Attribute("type");
            // The entry has Success true even when no release is found. The only sign of that case
            // is an empty Item1.
            return Tuple.Create(releaseType, new LoggingObjCollection().Add("Release", release == null ? "No release for version " + version + ", no update to run" : releaseType + " release " + version, true, true));
        }

        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument Config, string releaseType)
        {
            // Looks first at the release's own webreference. If it has none, it uses the
            // webreference of the first release element in the document, even when that one has
            // none either. Otherwise it uses "UNKNOWN", which callWebService later swaps for
            // DefaultWebReference because it is not an absolute URI.
            string webReference = (string)getRelease(Config, releaseType).Attribute("webreference") ?? (string)Config.Descendants("release").Select(r => r.Attribute("webreference")).FirstOrDefault() ?? "UNKNOWN";
            return Tuple.Create(webReference, new LoggingObjCollection().Add("WebReference", webReference, true, false));
        }

        public static LoggingObjCollection getN3FacingIP()
        {
            // Collects the IPv4 addresses of interfaces that are up and are not loopback. When
            // there are none, the entry's message is an empty string.
            IEnumerable<string> addresses = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString());
            return new LoggingObjCollection().Add("N3FacingIP", string.Join(", ", addresses), true, true);
        }

        // A web-service method is an HTTP POST of form fields to <webReference>/<method>; only an
        // answer of true counts.
        private static Tuple<bool, string> callWebService(string webReference, string method, NameValueCollection fields)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Any value that is not an absolute URI, such as "UNKNOWN" from
                    // getWebReference, is replaced by DefaultWebReference.
                    if (!Uri.IsWellFormedUriString(webReference, UriKind.Absolute)) webReference = DefaultWebReference;
                    // UploadValues posts the fields form-encoded. Trimming the trailing slash
                    // keeps one separator, so ".../IMKeyDelivery.asmx/" and
                    // ".../IMKeyDelivery.asmx" both lead to
                    // ".../IMKeyDelivery.asmx/IMKeyDeliverySuccess".
                    string answer = System.Text.Encoding.UTF8.GetString(client.UploadValues(webReference.TrimEnd('/') + "/" + method, fields));
                    // Looks for a boolean element whose text is true, allowing spaces around it,
                    // such as "<boolean>true</boolean>". The match is case-sensitive. The raw
                    // answer is returned too, so a refusal can be logged.
                    return Tuple.Create(Regex.IsMatch(answer, @">\s*true\s*</boolean>"), answer);
                }
            }
            catch (Exception e)
            {
                // Network and HTTP errors count as a false answer. Their message takes the place
                // of the answer text.
                return Tuple.Create(false, e.Message);
            }
        }

        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string webReference)
        {
            // Sends all five values as strings. The bool result is sent as "True" or "False".
            Tuple<bool, string> answer = callWebService(webReference, "IMKeyDeliverySuccess", new NameValueCollection { { "natCode", natCode }, { "clinSysID", clinSysID.ToString() }, { "installerVersion", installerVersion }, { "message", message }, { "result", result.ToString() } });
            // The entry always has Success true, so a report that is not accepted never fails the
            // run. Item1 tells the caller whether the report was accepted.
            return Tuple.Create(answer.Item1, new LoggingObjCollection().Add("IMKeyDeliverySuccess", answer.Item1 ? "Result reported" : "Not reported, " + answer.Item2, true, false));
        }

        public static LoggingObjCollection ReturnSQLServer2012InstallLog(string natCode, int clinSysID, bool result, string webReference)
        {
            Tuple<bool, string> answer = callWebService(webReference, "ReturnSQLServer2012InstallLog", new NameValueCollection { { "natCode", natCode }, { "clinSysID", clinSysID.ToString() }, { "result", result.ToString() } });
            // Unlike IMKeyDeliverySuccess, a report that is not accepted here is a failed entry
            // marked ReturnToDash.
            return new LoggingObjCollection().Add("ReturnSQLServer2012InstallLog", answer.Item1 ? "Install result " + result + " reported" : "Not reported, " + answer.Item2, answer.Item1, !answer.Item1);
        }

        public static LoggingObjCollection checkA3Status()
        {
            // Only a value that reads as "1" counts. A missing value becomes "" and counts as not
            // A3.
            bool a3 = Convert.ToString(readEvmeriaValue("A3")) == "1";
            // Only A3 machines get IM_KEYS written. On other machines an existing IM_KEYS value is
            // left as it is.
            if (a3) Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + EvmeriaKey, "IM_KEYS", "A3");
            return new LoggingObjCollection().Add("A3Status", a3 ? "A3 machine, IM_KEYS set" : "Not an A3 machine", true, false);
        }

        // Services go through the Service Control Manager's sc. Returns the service's state
        // (RUNNING, STOPPED, ...) or null when it does not exist.
        private static string serviceState(string serviceName)
        {
            // Reads the state word from sc query output. For example, "STATE              : 4
            // RUNNING" gives RUNNING. When sc finds no such service, or cannot run at all, there
            // is no STATE line and the result is null.
            Match state = Regex.Match(runProcess("sc", "query \"" + serviceName + "\"", 30000).Item2, @"STATE\s*:\s*\d+\s+(\w+)");
            return state.Success ? state.Groups[1].Value : null;
        }

        /// <summary>
        /// Makes up to retries + 1 attempts. Each attempt sends the sc command, then polls every
        /// 500 ms for up to waitMs until the service reaches wantedState.
        /// </summary>
        private static LoggingObjCollection changeService(string serviceName, string action, string wantedState, int retries, int waitMs)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                // Every attempt checks the state first. A service already in the wanted state
                // returns at once and never gets the command.
                string state = serviceState(serviceName);
                // A missing service counts as stopped, so stop succeeds quietly. Start fails and
                // is marked ReturnToDash.
                if (state == null) return col.Add(serviceName, "Service does not exist, cannot " + action + " it", action == "stop", action != "stop");
                if (state == wantedState) return col.Add(serviceName, "Service is " + state, true, false);
                // What sc prints is logged as a successful step. Only the final state decides
                // success.
                col.Add(serviceName, action + " attempt " + (attempt + 1) + ": " + runProcess("sc", action + " \"" + serviceName + "\"", waitMs).Item2, true, false);
                // For example, waitMs 5000 allows up to ten sleeps of 500 ms. Each check runs sc
                // again, so a check takes longer than the 500 ms sleep.
                for (int waited = 0; waited < waitMs && serviceState(serviceName) != wantedState; waited += 500) Thread.Sleep(500);
            }
            // Reached after the last attempt, whether or not its polling saw the wanted state. For
            // example, retries 3 means up to four commands before this final check.
            string finalState = serviceState(serviceName);
            return col.Add(serviceName, finalState == wantedState ? "Service is " + finalState : "FAILED to " + action + " service, it is " + finalState, finalState == wantedState, finalState != wantedState);
        }

        public static LoggingObjCollection checkServiceStatus(string serviceName, int waitMs)
        {
            // Sleeps the whole waitMs before reading the state once. The entry always succeeds and
            // only records the state, or "does not exist".
            Thread.Sleep(waitMs);
            return new LoggingObjCollection().Add(serviceName, "Service status: " + (serviceState(serviceName) ?? "does not exist"), true, false);
        }

        public static LoggingObjCollection StopService(string serviceName, int retries, int waitMs)
        {
            return changeService(serviceName, "stop", "STOPPED", retries, waitMs);
        }

        public static LoggingObjCollection StartService(string serviceName, int retries, int waitMs)
        {
            return changeService(serviceName, "start", "RUNNING", retries, waitMs);
        }

        /// <summary>
        /// A running service is reported with ReturnToDash set. Any other state, including a
        /// missing service, goes to StartService with the same retries and wait.
        /// </summary>
        public static LoggingObjCollection checkServiceStatusFinal(string serviceName, int retries, int waitMs)
        {
            return serviceState(serviceName) == "RUNNING" ? new LoggingObjCollection().Add(serviceName, "Service is RUNNING", true, true) : StartService(serviceName, retries, waitMs);
        }

        public static string checkServiceExists(string serviceName)
        {
            // Returns the strings "true" and "false", not a bool.
            return serviceState(serviceName) != null ? "true" : "false";
        }

        public static LoggingObjCollection InstallService(string serviceName, string path)
        {
            // An existing service is left as it is, binPath included, so this step only ever
            // creates services.
            if (serviceState(serviceName) != null) return new LoggingObjCollection().Add(serviceName, "Service already installed", true, false);
            // sc's syntax needs the space after "binPath=" and "start=". The path is quoted, and
            // the service is set to start automatically.
            Tuple<int, string> sc = runProcess("sc", "create \"" + serviceName + "\" binPath= \"" + path + "\" start= auto", 30000);
            return new LoggingObjCollection().Add(serviceName, "Install service: " + sc.Item2, sc.Item1 == 0, sc.Item1 != 0);
        }

        public static LoggingObjCollection UninstallService(string serviceName)
        {
            if (serviceState(serviceName) == null) return new LoggingObjCollection().Add(serviceName, "Service not installed", true, false);
            // Stops the service with 3 retries of 5000 ms before deleting it. The delete runs even
            // if the stop failed, and the stop entries stay in the returned collection ahead of
            // the delete entry.
            LoggingObjCollection col = StopService(serviceName, 3, 5000);
            Tuple<int, string> sc = runProcess("sc", "delete \"" + serviceName + "\"", 30000);
            return col.Add(serviceName, "Uninstall service: " + sc.Item2, sc.Item1 == 0, sc.Item1 != 0);
        }

        public static Tuple<bool, LoggingObjCollection> checkProcessSTOPPED(string processName)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            // GetProcessesByName expects the name without extension, so "Foo.exe" becomes "Foo". A
            // name with no extension stays the same.
            string name = Path.GetFileNameWithoutExtension(processName);
            foreach (Process process in Process.GetProcessesByName(name))
            {
                // Waits up to 10 seconds for each killed process. A failure on one process is
                // logged, and the loop moves on to the rest.
                try { process.Kill(); process.WaitForExit(10000); col.Add(processName, "Ended process " + process.Id, true, false); }
                catch (Exception e) { col.Add(processName, "Could not end process: " + e.Message, false, true); }
            }
            // Queries again after the kills. Item1 is true only when no process of that name is
            // left, whether or not any were running to begin with.
            bool stopped = Process.GetProcessesByName(name).Length == 0;
            return Tuple.Create(stopped, col.Add(processName, stopped ? "Not running" : "FAILED: still running", stopped, !stopped));
        }

        public static LoggingObjCollection executeExecutable(string path, string fileName, string arguments, int waitMs)
        {
            // With an empty path, fileName goes to Process.Start as it is, so the system resolves
            // it. Otherwise path and fileName are joined and made absolute.
            Tuple<int, string> run = runProcess(string.IsNullOrEmpty(path) ? fileName : Path.GetFullPath(localPath(Path.Combine(path, fileName))), arguments, waitMs);
            // Any exit code other than 0 fails, including -1 from a timeout or a program that
            // could not start.
            return new LoggingObjCollection().Add(fileName, "Exit code " + run.Item1 + (run.Item2 == "" ? "" : ": " + run.Item2), run.Item1 == 0, run.Item1 != 0);
        }

        public static LoggingObjCollection RunInstallMSIWithArgs(string path, string msiName, string arguments)
        {
            // Waits up to 1800000 ms, which is 30 minutes. The package path is quoted, and the
            // caller's arguments follow it unchanged.
            Tuple<int, string> run = runProcess("msiexec", "/i \"" + Path.Combine(path, msiName) + "\" " + arguments, 1800000);
            return new LoggingObjCollection().Add(msiName, "msiexec exit code " + run.Item1 + (run.Item2 == "" ? "" : ": " + run.Item2), run.Item1 == 0, run.Item1 != 0);
        }

        // Sets each "name = value" line in postgresql.conf: in place where the file has the
        // setting, commented out or not, else at its end.
        private static LoggingObjCollection setPostgresqlConf(IEnumerable<string> settings)
        {
            // Edits the whole file in memory and writes it only after every setting has been
            // placed. An exception before the write leaves the file untouched.
            LoggingObjCollection col = new LoggingObjCollection();
            try
            {
                List<string> lines = File.ReadAllLines(localPath(PostgresConf)).ToList();
                // Blank entries are skipped, so updatePostgresqlConfAll can pass null or empty
                // values for settings it does not want.
                foreach (string setting in settings.Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    // The key is the text before the first "=". It matches a line that may start
                    // with spaces and a "#". For example, "work_mem = 16MB" finds "#work_mem =
                    // 4MB", and replacing that line also uncomments it. Only the first matching
                    // line changes.
                    int index = lines.FindIndex(l => Regex.IsMatch(l, @"^\s*#?\s*" + Regex.Escape(setting.Split('=')[0].Trim()) + @"\s*="));
                    if (index < 0) lines.Add(setting); else lines[index] = setting;
                    col.Add("PostgresqlConf", setting, true, false);
                }
                File.WriteAllLines(localPath(PostgresConf), lines);
            }
            catch (Exception e)
            {
                // Any failure ends the loop. Entries already added for earlier settings stay, but
                // the file has not been written.
                col.Add("PostgresqlConf", "FAILED: " + e.Message, false, true);
            }
            return col;
        }

        public static LoggingObjCollection updatePostgresqlConf()
        {
            return setPostgresqlConf(LetoPostgresSettings);
        }

        public static LoggingObjCollection updatePostgresqlConfAll(string value1, string value2, string value3, string value4, string value5, string value6)
        {
            return setPostgresqlConf(new[] { value1, value2, value3, value4, value5, value6 });
        }

        public static LoggingObjCollection restartPostGres()
        {
            // The stop waits 5 s per attempt and the start waits 60 s per attempt. The start runs
            // even if the stop failed, so the result shows both outcomes.
            LoggingObjCollection col = StopService(PostgresService, 3, 5000);
            col.AddRange(StartService(PostgresService, 3, 60000));
            return col;
        }

        public static Tuple<bool, LoggingObjCollection> runPostGresSQLcmdWithResult(string sql, string name, int clinSysID)
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(PostgresConnection))
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    connection.Open();
                    // The affected-row count is ignored. Success means only that the statement ran
                    // without an exception.
                    command.ExecuteNonQuery();
                }
                return Tuple.Create(true, new LoggingObjCollection().Add(name, "Ran on clinical system " + clinSysID, true, false));
            }
            catch (Exception e)
            {
                // A failure is logged with Success true, and the text names a fallback. Item1
                // false is the only signal the caller gets.
                return Tuple.Create(false, new LoggingObjCollection().Add(name, "Not run (" + e.Message + "), trying the old way", true, false));
            }
        }

        private static LoggingObjCollection runPsql(string psqlPath, string scriptPath, string database, int port)
        {
            // Uses psql from the system path when psqlPath is null. The script goes in through
            // standard input, not as a file argument, and psql has 60 s to finish.
            Tuple<int, string> run = runProcess(psqlPath ?? "psql", "-h localhost -p " + port + " -U postgres -d " + database, 60000, File.ReadAllText(localPath(scriptPath)));
            return new LoggingObjCollection().Add(Path.GetFileName(localPath(scriptPath)), "psql exit code " + run.Item1 + ": " + run.Item2, run.Item1 == 0, run.Item1 != 0);
        }

        public static LoggingObjCollection OLDrunPostGresSQL(string psqlPath, string sql, string scriptPath, string database)
        {
            try
            {
                // Creates the script's folder and writes the SQL there first, so runPsql can read
                // it back as the script.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath(scriptPath)));
                File.WriteAllText(localPath(scriptPath), sql);
                return runPsql(psqlPath, scriptPath, database, 5432);
            }
            catch (Exception e)
            {
                return new LoggingObjCollection().Add(scriptPath, "FAILED: " + e.Message, false, true);
            }
        }

        public static LoggingObjCollection runCustomSQLFromXML(XDocument Config, string releaseType, string name, int clinSysID)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            // Takes every sql element under any customsql whose releasetype equals the lowercased
            // releaseType and whose name matches. Item1 of each run is dropped, so a statement
            // that fails only adds the fallback entry.
            foreach (XElement sql in Config.Descendants("customsql").Elements("sql").Where(s => (string)s.Attribute("releasetype") == releaseType.ToLower() && (string)s.Attribute("name") == name))
            {
                col.AddRange(runPostGresSQLcmdWithResult(sql.Value, name, clinSysID).Item2);
            }
            // An empty result means no matching SQL was found, and that is a failure marked
            // ReturnToDash.
            return col.Count > 0 ? col : col.Add(name, "No custom SQL of that name for " + releaseType, false, true);
        }

        public static LoggingObjCollection runDownloadedPGSQLFiles(XDocument Config, string releaseType, string clinSysName, int clinSysID, bool QA, int port)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            foreach (XElement file in releaseFiles(Config, releaseType, "").Where(f => ((string)f.Attribute("url")).EndsWith(".sql")))
            {
                string path = Path.Combine((string)file.Attribute("folder"), ((string)file.Attribute("url")).Split('/').Last());
                // Runs against acrweb on the given port. A file that cannot be read becomes a
                // failed entry, and the rest still run.
                try { col.AddRange(runPsql(null, path, "acrweb", port)); }
                catch (Exception e) { col.Add(path, "FAILED: " + e.Message, false, true); }
            }
            return col;
        }

        // Fetches a file into a folder of the machine's C: tree.
        private static LoggingObjCollection downloadFile(string url, string folder)
        {
            // The saved name is the url's last segment. For example, a url ending /dir/setup.exe
            // and the folder C:\Tmp give C:\Tmp\setup.exe.
            string path = Path.Combine(localPath(folder), url.Split('/').Last());
            try
            {
                // Creates the folder first, so a fresh machine needs no setup step before
                // downloading.
                Directory.CreateDirectory(localPath(folder));
                using (WebClient client = new WebClient()) client.DownloadFile(url, path);
                return new LoggingObjCollection().Add("Download", url, true, false);
            }
            catch (Exception e)
            {
                return new LoggingObjCollection().Add("Download", "FAILED " + url + ": " + e.Message, false, true);
            }
        }

        public static LoggingObjCollection downloadFiles(XDocument Config, string releaseType, string group)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            foreach (XElement file in releaseFiles(Config, releaseType, group))
            {
                // Each file is downloaded separately. One failed download does not stop the
                // others.
                col.AddRange(downloadFile((string)file.Attribute("url"), (string)file.Attribute("folder")));
            }
            return col;
        }

        public static LoggingObjCollection downloadFilesLETO(XDocument Config, string releaseType)
        {
            return downloadFiles(Config, releaseType, "leto");
        }

        public static LoggingObjCollection downloadSQLSuiteFiles(XDocument Config, string releaseType, string clinSysName)
        {
            return downloadFiles(Config, releaseType, "sqlsuite");
        }

        public static LoggingObjCollection downloadSQLEXPR2012(string folder, string url)
        {
            // The url is joined to the file name with no separator, so it has to end with a slash.
            return downloadFile(url + SQLExpressSetup, folder);
        }

        public static LoggingObjCollection installSQLEXPR2012(string folder, int mode)
        {
            // 1 quiet, 2 quiet with progress, 3 the setup's full interface.
            string quiet = mode == 1 ? "/Q " : mode == 2 ? "/QS " : "";
            // Waits up to 3600000 ms, which is one hour. Any mode other than 1 or 2 runs the setup
            // with its full interface.
            return executeExecutable(folder, SQLExpressSetup, quiet + "/ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=" + SQLInstance + " /IACCEPTSQLSERVERLICENSETERMS", 3600000);
        }

        // Tries the Windows login, then the SQL login kept in the registry; returns the first
        // connection string that opens.
        private static Tuple<string, LoggingObjCollection> findSQLLogin(string database)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            // A Windows login to the local named instance, with a 15 second connect timeout.
            SqlConnectionStringBuilder windowsLogin = new SqlConnectionStringBuilder { DataSource = @".\" + SQLInstance, InitialCatalog = database, IntegratedSecurity = true, ConnectTimeout = 15 };
            // The SQL login comes from the registry values SQLLogin and SQLPassword. A missing
            // value becomes an empty string.
            SqlConnectionStringBuilder sqlLogin = new SqlConnectionStringBuilder { DataSource = windowsLogin.DataSource, InitialCatalog = database, UserID = Convert.ToString(readEvmeriaValue("SQLLogin")), Password = Convert.ToString(readEvmeriaValue("SQLPassword")), ConnectTimeout = 15 };
            // The Windows login is always tried first. The SQL login is tried only when the
            // Windows login fails to open.
            foreach (SqlConnectionStringBuilder login in new[] { windowsLogin, sqlLogin })
            {
                try
                {
                    // The connection is opened only as a test and is closed again at once.
                    using (SqlConnection connection = new SqlConnection(login.ConnectionString)) connection.Open();
                    return Tuple.Create(login.ConnectionString, col.Add("SQLLogin", (login.IntegratedSecurity ? "Windows" : "SQL") + " login to " + database, true, false));
                }
                catch (Exception e)
                {
                    // A failed attempt is logged with Success true. Only the final entry below
                    // marks the step as failed.
                    col.Add("SQLLogin", (login.IntegratedSecurity ? "Windows" : "SQL") + " login to " + database + " failed: " + e.Message, true, false);
                }
            }
            // When neither login opens, Item1 is "", which a later SqlConnection cannot use.
            return Tuple.Create("", col.Add("SQLLogin", "FAILED: no login to " + database + " opened", false, true));
        }

        public static Tuple<string, LoggingObjCollection> checkSQLLoginMaster()
        {
            return findSQLLogin("master");
        }

        public static Tuple<string, LoggingObjCollection> checkSQLLogin()
        {
            return findSQLLogin("EDTV2");
        }

        public static LoggingObjCollection EnableSqlServerTcp(string server, string instance, string versionName, int majorVersion)
        {
            try
            {
                // "." means this machine's registry. Any other name opens that server's registry
                // remotely.
                using (RegistryKey machine = server == "." ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server))
                using (RegistryKey tcp = machine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL" + majorVersion + "." + instance + @"\MSSQLServer\SuperSocketNetLib\Tcp"))
                {
                    // Only the Enabled flag is set, as a DWORD 1. SQL Server reads it when its
                    // service starts.
                    tcp.SetValue("Enabled", 1, RegistryValueKind.DWord);
                }
                return new LoggingObjCollection().Add("SQLServerTcp", "TCP enabled for SQL Server " + versionName + " " + instance, true, false);
            }
            catch (Exception e)
            {
                return new LoggingObjCollection().Add("SQLServerTcp", "FAILED: " + e.Message, false, true);
            }
        }

        // Runs one statement; parameters come as name, value pairs. A failure is a warning only
        // when warningOnly is set.
        private static LoggingObjCollection runSQL(string connectionString, string sql, string name, int timeout, bool warningOnly, params string[] parameters)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand command = new SqlCommand(sql, connection) { CommandTimeout = timeout })
                {
                    // parameters holds name and value in turn. For example, "@key", "K", "@value",
                    // "V" adds @key=K and @value=V.
                    for (int i = 0; i < parameters.Length; i += 2) command.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                return new LoggingObjCollection().Add(name, "SQL ran", true, false);
            }
            catch (Exception e)
            {
                // With warningOnly, the failure is logged as a warning with Success true and no
                // ReturnToDash, so the run carries on as if the statement had run.
                return new LoggingObjCollection().Add(name, (warningOnly ? "WARNING: " : "FAILED: ") + e.Message, warningOnly, !warningOnly);
            }
        }

        public static LoggingObjCollection executeSQL(string connectionString, string sql, string name, int timeout)
        {
            // timeout is in seconds. executeSQLV2 and the config setters pass 0, which makes
            // SqlCommand wait without limit.
            return runSQL(connectionString, sql, name, timeout, false);
        }

        public static LoggingObjCollection executeSQLWarningOnly(string connectionString, string sql, string name, int timeout)
        {
            return runSQL(connectionString, sql, name, timeout, true);
        }

        // Runs a script batch by batch, split at its GO lines.
        public static LoggingObjCollection executeSQLV2(string connectionString, string script, string name)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            // Splits at lines that hold only GO, in any letter case, and drops empty batches. For
            // example, "A\nGO\nB" gives "A\n" and "\nB". Each batch runs as its own command
            // without a time limit. A failing batch is logged, and the batches after it still run.
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => !string.IsNullOrWhiteSpace(b)))
            {
                col.AddRange(runSQL(connectionString, batch, name, 0, false));
            }
            return col;
        }

        public static Tuple<string, LoggingObjCollection> SQL_FromFile(string folder, string fileName)
        {
            string path = Path.Combine(localPath(folder), fileName);
            try
            {
                // The file is read whole. On failure Item1 is "", which later steps would run as
                // an empty script.
                return Tuple.Create(File.ReadAllText(path), new LoggingObjCollection().Add(fileName, "Read " + path, true, false));
            }
            catch (Exception e)
            {
                return Tuple.Create("", new LoggingObjCollection().Add(fileName, "FAILED: " + e.Message, false, true));
            }
        }

        // The new SA password is made inside the statement and never leaves the server.
        public static string SQL_IM1_Reset_SA_Password()
        {
            // The password is the text of a new GUID plus a fixed suffix with a symbol, both
            // letter cases and a digit. QUOTENAME wraps it in single quotes for the dynamic ALTER
            // LOGIN. The last statement enables sa.
            return "DECLARE @password nvarchar(128) = CONVERT(nvarchar(36), NEWID()) + N'!Aa1'; DECLARE @sql nvarchar(max) = N'ALTER LOGIN [sa] WITH PASSWORD = ' + QUOTENAME(@password, ''''); EXEC (@sql); ALTER LOGIN [sa] ENABLE;";
        }

        public static string SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM()
        {
            // First of four statements for NT AUTHORITY\SYSTEM. The login in master has to exist
            // before the EDTV2 user can be created for it, and the user has to exist before its
            // schema and role are set.
            return "USE [master] CREATE LOGIN [NT AUTHORITY\\SYSTEM] FROM WINDOWS WITH DEFAULT_DATABASE=[EDTV2]";
        }

        public static string SQL_IM1_CreateUser_NTAUTHORITYSYSTEM()
        {
            return "USE [EDTV2] CREATE USER [NT AUTHORITY\\SYSTEM] FOR LOGIN [NT AUTHORITY\\SYSTEM]";
        }

        public static string SQL_IM1_AlterUser_NTAUTHORITYSYSTEM()
        {
            return "USE [EDTV2] ALTER USER [NT AUTHORITY\\SYSTEM] WITH DEFAULT_SCHEMA=[dbo]";
        }

        public static string SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM()
        {
            // Gives the user the db_owner role in EDTV2.
            return "USE [EDTV2] EXEC sp_addrolemember N'db_owner', N'NT AUTHORITY\\SYSTEM'";
        }

        public static LoggingObjCollection setSourceConfigValues(XDocument Config, string releaseType, string connectionString)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            foreach (XElement value in getRelease(Config, releaseType).Elements("sourceconfig"))
            {
                // An update followed by an insert when no row changed, so each sourceconfig key
                // ends up with exactly the configured value. Key and value are passed as
                // parameters.
                col.AddRange(runSQL(connectionString, "UPDATE dbo.SourceConfig SET ConfigValue = @value WHERE ConfigKey = @key; IF @@ROWCOUNT = 0 INSERT INTO dbo.SourceConfig (ConfigKey, ConfigValue) VALUES (@key, @value)", "SourceConfig " + (string)value.Attribute("key"), 0, false, "@key", (string)value.Attribute("key"), "@value", (string)value.Attribute("value")));
            }
            return col;
        }

        public static LoggingObjCollection setLoaderTypeRunDuration(XDocument Config, string releaseType, string connectionString)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            foreach (XElement loader in getRelease(Config, releaseType).Elements("loadertype"))
            {
                // Update only. A loader type name with no row changes nothing, and the entry still
                // reports "SQL ran".
                col.AddRange(runSQL(connectionString, "UPDATE dbo.LoaderType SET RunDuration = @duration WHERE LoaderTypeName = @name", "LoaderType " + (string)loader.Attribute("name"), 0, false, "@name", (string)loader.Attribute("name"), "@duration", (string)loader.Attribute("runduration")));
            }
            return col;
        }

        private static LoggingObjCollection writeFile(string path, string text)
        {
            try
            {
                // Creates the parent folder first. The file is then written whole, replacing any
                // earlier content.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath(path)));
                File.WriteAllText(localPath(path), text);
                return new LoggingObjCollection().Add(Path.GetFileName(localPath(path)), "Written", true, false);
            }
            catch (Exception e)
            {
                return new LoggingObjCollection().Add(path, "FAILED: " + e.Message, false, true);
            }
        }

        public static LoggingObjCollection createSQSHostsIni(string natCode)
        {
            // For example, NatCode ABC gives "[SQSHosts]\r\nNatCode=ABC\r\n".
            return writeFile(SQLSuiteFolder + @"\SQSHosts.ini", "[SQSHosts]\r\nNatCode=" + natCode + "\r\n");
        }

        public static LoggingObjCollection createEvmeriaINI(string practiceCode, string practiceName, string address)
        {
            // Writes one [Practice] section with Code, Name and Address, each line ending in CRLF.
            return writeFile(EvmeriaShared + "Evmeria.ini", "[Practice]\r\nCode=" + practiceCode + "\r\nName=" + practiceName + "\r\nAddress=" + address + "\r\n");
        }

        // Sets the NatCode and the release's settings for this file in an .exe.config's
        // appSettings, adding the keys that are missing and keeping the rest of the file.
        private static LoggingObjCollection setAppSettings(string path, XDocument Config, string releaseType, string file, string natCode)
        {
            try
            {
                XDocument exeConfig = XDocument.Load(localPath(path));
                // Adds an empty appSettings element when the config has none, so the loop below
                // always has a parent to add to.
                if (exeConfig.Root.Element("appSettings") == null) exeConfig.Root.Add(new XElement("appSettings"));
                XElement appSettings = exeConfig.Root.Element("appSettings");
                IEnumerable<XElement> settings = getRelease(Config, releaseType).Elements("setting").Where(s => (string)s.Attribute("file") == file);
                // NatCode comes first and the release's settings for this file follow it. A
                // release setting keyed NatCode therefore overrides the value passed in.
                foreach (XElement setting in new[] { new XElement("setting", new XAttribute("key", "NatCode"), new XAttribute("value", natCode)) }.Concat(settings))
                {
                    string key = (string)setting.Attribute("key");
                    // An existing add element with the key gets its value replaced. A missing key
                    // gets a new add element at the end of appSettings.
                    XElement add = appSettings.Elements("add").FirstOrDefault(a => (string)a.Attribute("key") == key);
                    if (add == null) appSettings.Add(add = new XElement("add", new XAttribute("key", key)));
                    add.SetAttributeValue("value", (string)setting.Attribute("value"));
                }
                // Saves the whole document in place. Elements this method did not touch stay as
                // they were.
                exeConfig.Save(localPath(path));
                return new LoggingObjCollection().Add(Path.GetFileName(localPath(path)), "appSettings updated", true, false);
            }
            catch (Exception e)
            {
                return new LoggingObjCollection().Add(path, "FAILED: " + e.Message, false, true);
            }
        }

        public static LoggingObjCollection updateEvmeriaEMISServiceExeConfig(XDocument Config, string releaseType, string natCode)
        {
            return setAppSettings(Apollosoft + @"EMIS\EvmeriaEMISService.exe.config", Config, releaseType, "emis", natCode);
        }

        public static LoggingObjCollection updateRegulatorConfigAWS_NatCode(string natCode)
        {
            // With an empty config and an empty type, getRelease yields no settings, so only
            // NatCode is written.
            return setAppSettings(Apollosoft + @"EDT\Evmeria.Orpheus.Service.Regulator.exe.config", new XDocument(), "", "", natCode);
        }

        public static LoggingObjCollection updateRegulatorConfigAWS(XDocument Config, string releaseType, string natCode)
        {
            return setAppSettings(Apollosoft + @"EDT\Evmeria.Orpheus.Service.Regulator.exe.config", Config, releaseType, "regulator", natCode);
        }

        public static LoggingObjCollection updateRegulatorLteConfigAWS(XDocument Config, string releaseType, string natCode)
        {
            return setAppSettings(Apollosoft + @"EDT\Evmeria.Orpheus.Service.RegulatorLte.exe.config", Config, releaseType, "regulatorlte", natCode);
        }

        // Puts the release's program in its folder and leaves its service installed.
        private static LoggingObjCollection updateProgram(string releaseType, string serviceName, string folder, string exeName)
        {
            // The download address is Installers plus the lowercased type and the exe name, so a
            // release type of "Live" reads from its "live/" folder.
            LoggingObjCollection col = downloadFile(Installers + releaseType.ToLower() + "/" + exeName, folder);
            // InstallService leaves an existing service alone, so on a machine that already has
            // the service this step only replaces the exe.
            col.AddRange(InstallService(serviceName, folder + @"\" + exeName));
            return col;
        }

        public static LoggingObjCollection evmeriaADC(string releaseType)
        {
            return updateProgram(releaseType, "EvmeriaDataCollection", Apollosoft + "ADC", "Evmeria.DataCollection.exe");
        }

        public static LoggingObjCollection evmeriaGuardian(string releaseType)
        {
            return updateProgram(releaseType, "EvmeriaGuardian", Apollosoft + "Guardian", "Evmeria.Guardian.exe");
        }

        public static bool isSQLSuiteInstalled()
        {
            return File.Exists(localPath(SQLSuiteFolder + @"\ApPremSQLSuite.exe"));
        }

        public static LoggingObjCollection evmeriaSQLSuiteInstall(string releaseType, int clinSysID, XDocument Config, bool showUI)
        {
            // Uses the first file of the release's sqlsuite group whose url ends in .exe. When
            // there is none, the method returns a failure without running anything.
            XElement setup = releaseFiles(Config, releaseType, "sqlsuite").FirstOrDefault(f => ((string)f.Attribute("url")).EndsWith(".exe"));
            if (setup == null) return new LoggingObjCollection().Add("SQLSuiteInstall", "FAILED: no SQLSuite setup for " + releaseType, false, true);
            // Runs the downloaded setup from its folder. Without showUI it adds /S, and it passes
            // the install folder quoted, with a 10 minute limit.
            return executeExecutable((string)setup.Attribute("folder"), ((string)setup.Attribute("url")).Split('/').Last(), (showUI ? "" : "/S ") + "/DIR=\"" + SQLSuiteFolder + "\"", 600000);
        }

        public static LoggingObjCollection ReadInLogFile(string fileName, string folder, bool returnToDash)
        {
            LoggingObjCollection col = new LoggingObjCollection();
            try
            {
                // Each line of the file becomes one successful entry under the file's name, using
                // the caller's ReturnToDash.
                foreach (string line in File.ReadAllLines(Path.Combine(localPath(folder), fileName))) col.Add(fileName, line, true, returnToDash);
            }
            catch (Exception e)
            {
                // A missing or unreadable file gives a single failed entry in place of the lines.
                col.Add(fileName, "FAILED: " + e.Message, false, true);
            }
            return col;
        }
    }
}
