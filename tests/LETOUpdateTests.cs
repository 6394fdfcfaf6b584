/*
 * Runs LETOUpdate.exe under mono from start to finish. Each run copies the test build into a new
 * temporary folder and lets the stubs start script fill that folder. It then writes NatCode and
 * ClinSysID to the registry, launches the program with the stubs folder first on PATH, and waits
 * for it to exit or to log COMPLETE!. All runs append to the same web and SQL journals under run/,
 * so each run counts their lines before launch and keeps only the lines added after that. Most
 * facts read one pair of runs that is built lazily, where the second run starts from a copy of the
 * first run's C: tree. The other facts start their own runs with changed configs, arguments or
 * site files, and some of them edit the shared site folder and the acrweb database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EvmeriaIMUpdate_Common;
using Microsoft.Win32;
using Xunit;

namespace LETOUpdate.Tests
{
    /// <summary>
    /// Runs LETOUpdate.exe as its users start it, each run with its own copy of the program and its own
    /// folder holding the machine's C: tree, against PostgreSQL and the stand-ins that stubs/start started.
    /// </summary>
    public class LETOUpdateTests
    {
        /// <summary>
        /// Repo is found by going four folders up from the test output folder. Stubs and Site hang
        /// off it, and files written under Site can then be downloaded by the program, as
        /// custom.sql shows in the last run test.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string Stubs = Path.Combine(Repo, "stubs");
        static readonly string Site = Path.Combine(Repo, "run/www/IMWebsite");
        /// <summary>
        /// Uses forward slashes and no leading root, so a path built from it and joined to a run
        /// folder names a file inside that run's own C: tree.
        /// </summary>
        const string Apollosoft = "C:/Program Files (x86)/Apollosoft/";

        /// <summary>
        /// Holds one run's results: its folder, the whole log text, the journal lines added while
        /// it ran, and whether the process ended by itself.
        /// </summary>
        class UpdateRun
        {
            public string Folder, Log;
            public string[] Web, Sql;
            public bool Exited;
            /// <summary>
            /// On Unix a "C:/..." path is not rooted, so Path.Combine places it under Folder. A
            /// missing file makes File throw rather than return empty text.
            /// </summary>
            public string File(string path) { return System.IO.File.ReadAllText(Path.Combine(Folder, path)); }
            public bool Exists(string path) { return System.IO.File.Exists(Path.Combine(Folder, path)); }
        }

        /// <summary>
        /// Runs a command and returns its trimmed standard output. An empty workingDirectory means
        /// the test process's current directory.
        /// </summary>
        static string Output(string fileName, string arguments, string workingDirectory = "")
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory }))
            {
                // Reads all output before WaitForExit, so a command that writes more than the pipe
                // buffer holds cannot block both processes.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        static string Psql(string sql)
        {
            // -tA prints rows with no header or alignment, so a query with two result rows comes
            // back as two lines joined by a newline. Double quotes in the SQL are
            // backslash-escaped so that quoted identifiers such as "NAME" reach psql intact.
            return Output("psql", "-h localhost -U postgres -d acrweb -tAc \"" + sql.Replace("\"", "\\\"") + "\"");
        }

        static string[] Journal(string name)
        {
            // Each journal line is one JSON record, so line counts taken before a run mark exactly
            // where that run's records begin.
            return System.IO.File.ReadAllLines(Path.Combine(Repo, "run", name));
        }

        // config null keeps LETO.xml, "" removes it; prepare gets the run's folder before the start.
        static UpdateRun RunUpdate(string natCode, int clinSysID, string config = null, string arguments = "", Action<string> prepare = null)
        {
            // A GUID in N format gives every run a folder of its own, so no run sees another run's
            // files.
            UpdateRun run = new UpdateRun { Folder = Path.Combine(Path.GetTempPath(), "leto-" + Guid.NewGuid().ToString("N")) };
            string app = Path.Combine(run.Folder, "app");
            Directory.CreateDirectory(app);
            // Copies only the top level of the test output, which includes LETOUpdate.exe and the
            // default LETO.xml that later steps may delete or replace.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) System.IO.File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            if (config == "") System.IO.File.Delete(Path.Combine(app, "LETO.xml"));
            else if (config != null) System.IO.File.WriteAllText(Path.Combine(app, "LETO.xml"), config);
            // The start script runs before prepare, so prepare can add to or overwrite what the
            // script put in the folder.
            Output(Path.Combine(Stubs, "start"), "\"" + run.Folder + "\"");
            if (prepare != null) prepare(run.Folder);
            // The registry key is the same for every run, so each run overwrites the previous
            // run's NatCode and ClinSysID. ClinSysID is stored as a string.
            using (RegistryKey evmeria = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evmeria"))
            {
                evmeria.SetValue("NatCode", natCode);
                evmeria.SetValue("ClinSysID", clinSysID.ToString());
                evmeria.Flush();
            }
            // The counts are taken just before launch, so anything the start script or prepare
            // wrote to the journals is excluded from the run's results.
            int web = Journal("web.jsonl").Length, sql = Journal("sql.jsonl").Length;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "LETOUpdate.exe") + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = run.Folder };
            // Commands the program starts by name are found in the stubs folder first. Psql in
            // this class does not use this environment and calls the real psql.
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            // Makes mono treat backslashes and letter case in the program's Windows-style paths
            // loosely.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            string log = Path.Combine(app, "EvmeriaIMUpdate.log");
            using (Process process = Process.Start(info))
            {
                // A hidden run exits by itself after its last line; a shown one stays open.
                for (int waited = 0; waited < 300000 && !process.HasExited && !(System.IO.File.Exists(log) && System.IO.File.ReadAllText(log).Contains("COMPLETE!")); waited += 500) Thread.Sleep(500);
                // Exited is true only if the process ends within five seconds after polling stops.
                // A run that logged COMPLETE! but stays open is killed here and reports false.
                run.Exited = process.WaitForExit(5000);
                if (!run.Exited) process.Kill();
            }
            // Read after the process has ended or been killed. This throws if the program never
            // created its log.
            run.Log = System.IO.File.ReadAllText(log);
            // Skip drops the lines that existed before launch, leaving only this run's web calls
            // and SQL statements.
            run.Web = Journal("web.jsonl").Skip(web).ToArray();
            run.Sql = Journal("sql.jsonl").Skip(sql).ToArray();
            return run;
        }

        static string ConfigWith(string releases, string customCommands = "", string customSql = "")
        {
            // Arguments are inserted verbatim, so each must be a well-formed XML fragment. Empty
            // strings leave a section present but empty.
            return "<config><releases>" + releases + "</releases><customcommands>" + customCommands + "</customcommands><customsql>" + customSql + "</customsql></config>";
        }

        // The whole update, run twice on a new LETO machine with SQSRunner.exe running and no SQL Server.
        static Process sqsRunner;
        /// <summary>
        /// Holds the text of the five config files after the first run, so the second run's copies
        /// can be compared with it.
        /// </summary>
        static string firstFiles;
        /// <summary>
        /// Built once, by whichever fact first reads Value. Every fact that reads it afterwards
        /// sees the same two finished runs and the database state they left.
        /// </summary>
        static readonly Lazy<UpdateRun[]> letoRuns = new Lazy<UpdateRun[]>(() =>
        {
            // Loads acrweb.sql into acrweb before either run, since both runs change that one
            // shared database.
            Output("psql", "-h localhost -U postgres -d acrweb -q -f \"" + Path.Combine(Stubs, "acrweb.sql") + "\"");
            // The apostrophe in the NatCode tests quoting in the ini files, the XML configs, the
            // SQL journal and the report. ClinSysID 21 is accepted, while 7 is refused in
            // ReleaseRulesAndOtherClinicalSystems.
            UpdateRun first = RunUpdate("A12'345", 21, null, "", folder =>
            {
                // A copy of /bin/sleep named SQSRunner.exe is started for 600 seconds, so a
                // process of that name is alive when the update begins.
                // LetoEventsStopServicesEndProcessesAndChangePostgreSQL checks that it has ended.
                System.IO.File.Copy("/bin/sleep", Path.Combine(folder, "SQSRunner.exe"));
                sqsRunner = Process.Start(Path.Combine(folder, "SQSRunner.exe"), "600");
            });
            firstFiles = ConfigFiles(first);
            // cp -a copies the first run's C: tree into the second folder, so the second run
            // starts from the machine state the first left. The database is shared too, so its
            // columns already exist, and SecondRunTakesTheOldPsqlWayAndChangesNoFileFurther
            // expects psql to report this.
            UpdateRun second = RunUpdate("A12'345", 21, null, "", folder => Output("cp", "-a \"" + first.Folder + "/C:\" .", folder));
            return new[] { first, second };
        });

        static string ConfigFiles(UpdateRun run)
        {
            // The five files are joined with newlines in a fixed order. If any file is missing,
            // run.File throws and ConfigFiles fails.
            return string.Join("\n", new[] { Apollosoft + "SQLSuite/SQSHosts.ini", "C:/EvmeriaShared/EvmeriaSoft/Evmeria.ini", Apollosoft + "EMIS/EvmeriaEMISService.exe.config",
                Apollosoft + "EDT/Evmeria.Orpheus.Service.Regulator.exe.config", Apollosoft + "EDT/Evmeria.Orpheus.Service.RegulatorLte.exe.config" }.Select(run.File));
        }

        [Fact]
        public void HiddenRunLogsEachStepReportsAndExits()
        {
            UpdateRun run = letoRuns.Value[0];
            Assert.True(run.Exited);
            Assert.Contains(" - Log started", run.Log.Split('\n')[0]);
            Assert.Contains("NatCode: A12'345", run.Log);
            Assert.EndsWith("COMPLETE!: Overall result = SUCCESS", run.Log.Trim());
            string report = Assert.Single(run.Web, l => l.Contains("\"IMKeyDeliverySuccess\""));
            Assert.Contains("\"installerVersion\": \"1.0.0.0 - LETO update\"", report);
            Assert.Contains("\"result\": \"True\"", report);
            // The report carries the NatCode with the apostrophe removed, while the log (checked
            // above) keeps it.
            Assert.Contains("NatCode: A12345 | ", report);
            Assert.Contains(" END.\"", report);
            // The second run's log holds that run alone.
            Assert.Single(letoRuns.Value[1].Log.Split('\n'), l => l.Contains("Log started"));
        }

        [Fact]
        public void LetoEventsStopServicesEndProcessesAndChangePostgreSQL()
        {
            UpdateRun run = letoRuns.Value[0];
            Assert.True(sqsRunner.HasExited);
            Assert.Contains("Evmeria Leto: stop attempt 1", run.Log);
            // string_agg sorts the names, so this passes only if all three columns exist on
            // PRACTICE, whatever order they were added in.
            Assert.Equal("DATA_TOLERANCE,PR_GUID,READY_TO_RUN", Psql("SELECT string_agg(column_name, ',' ORDER BY column_name) FROM information_schema.columns WHERE table_name = 'PRACTICE' AND column_name IN ('DATA_TOLERANCE', 'READY_TO_RUN', 'PR_GUID')"));
            Assert.Equal("PRIMARY KEY (\"PERSONID\", \"TYPE\", \"KEY\")", Psql("SELECT pg_get_constraintdef(oid) FROM pg_constraint WHERE conname = 'PK_CONTACT'"));
            // One row is returned for each matching column in any table, so exactly two columns
            // must match and both must have length 50 and collation C.
            Assert.Equal("50|C\n50|C", Psql("SELECT character_maximum_length || '|' || collation_name FROM information_schema.columns WHERE column_name IN ('READ_CODE', 'ENC_READ_CODE')"));
            Assert.Equal("0", Psql("SELECT count(*) FROM sqlsuite.\"APSQLLOCKS\""));
            string conf = run.File("C:/Program Files/PostgreSQL/9.6/data/postgresql.conf");
            // Exactly one max_connections line must remain, so the setting was changed in place
            // rather than added a second time.
            Assert.Single(conf.Split('\n'), l => l.Contains("max_connections"));
            // The leading newline requires each setting to start a line, so a commented-out
            // "#max_connections" line does not match.
            Assert.Contains("\nmax_connections = 200", conf);
            Assert.Contains("\nshared_buffers = 512MB", conf);
            Assert.Contains("postgresql-x64-9.6: Service is RUNNING", run.Log);
        }

        [Fact]
        public void SecondRunTakesTheOldPsqlWayAndChangesNoFileFurther()
        {
            UpdateRun second = letoRuns.Value[1];
            Assert.Contains("Add_Col_DATA_TOLERANCE.sql: psql exit code 0: ERROR:  column \"DATA_TOLERANCE\" of relation \"PRACTICE\" already exists", second.Log);
            Assert.EndsWith("COMPLETE!: Overall result = SUCCESS", second.Log.Trim());
            // A plain string comparison: the second run must leave all five files exactly as the
            // first run wrote them.
            Assert.Equal(firstFiles, ConfigFiles(second));
        }

        [Fact]
        public void IniAndExeConfigFilesHoldTheNatCodeAndTheReleaseValues()
        {
            UpdateRun run = letoRuns.Value[0];
            // The NatCode keeps its apostrophe unescaped in the ini files and in the XML attribute
            // values.
            Assert.Contains("NatCode=A12'345", run.File(Apollosoft + "SQLSuite/SQSHosts.ini"));
            Assert.Contains("Code=A12'345", run.File("C:/EvmeriaShared/EvmeriaSoft/Evmeria.ini"));
            string regulator = run.File(Apollosoft + "EDT/Evmeria.Orpheus.Service.Regulator.exe.config");
            Assert.Contains("<add key=\"LogLevel\" value=\"Info\" />", regulator);
            Assert.Contains("<add key=\"NatCode\" value=\"A12'345\" />", regulator);
            Assert.Contains("<add key=\"AwsQueueName\" value=\"leto-regulator\" />", regulator);
            Assert.Contains("<add key=\"ServiceUrl\" value=\"https://installers.example/IMWebService/\" />", run.File(Apollosoft + "EMIS/EvmeriaEMISService.exe.config"));
            Assert.Contains("<add key=\"AwsRegion\" value=\"eu-west-2\" />", run.File(Apollosoft + "EDT/Evmeria.Orpheus.Service.RegulatorLte.exe.config"));
        }

        [Fact]
        public void SqlServerIsInstalledQuietlyAndEdtv2IsBuiltInOrder()
        {
            UpdateRun run = letoRuns.Value[0];
            Assert.Contains("SQLEXPR_x64_ENU.exe: Exit code 0: Setup /Q /ACTION=Install", run.Log);
            Assert.True(run.Exists("C:/Windows/services/MSSQL$APOLLOMED"));
            string[] expected = { "ALTER LOGIN [sa] WITH PASSWORD", "CREATE DATABASE [EDTV2]", "CREATE TABLE dbo.SourceConfig", "CREATE TABLE dbo.LoaderType", "CREATE TABLE dbo.Practice",
                "VALUES ('A12''345')", "CREATE LOGIN [NT AUTHORITY\\\\SYSTEM]", "CREATE USER [NT AUTHORITY\\\\SYSTEM]", "ALTER USER [NT AUTHORITY\\\\SYSTEM]", "sp_addrolemember N'db_owner'",
                "[\"@key\", \"ExtractFolder\"], [\"@value\", \"C:\\\\EvmeriaShared\\\\Extracts\"]", "[\"@name\", \"LETO\"], [\"@duration\", \"60\"]" };
            // Keeps the expected entries found in the journal and orders them by the first journal
            // line that holds each one. Equality holds only if every entry appears and their first
            // appearances follow the listed order. For example, if CREATE TABLE dbo.Practice first
            // appeared before CREATE DATABASE [EDTV2], the order would change and the assertion
            // would fail. Backslashes are doubled because the journal is JSON.
            Assert.Equal(expected, expected.Where(e => run.Sql.Any(l => l.Contains(e))).OrderBy(e => Array.FindIndex(run.Sql, l => l.Contains(e))));
            // The SQL holds the NatCode only with its quote doubled, as in 'A12''345' above.
            Assert.DoesNotContain(run.Sql, l => l.Contains("A12'345"));
            Assert.Contains(run.Web, l => l.Contains("\"ReturnSQLServer2012InstallLog\"") && l.Contains("\"result\": \"True\""));
            Assert.Contains("EvmeriaRegulator: Service already installed", run.Log);
        }

        [Fact]
        public void ServicesProgramsAndCustomCommandsOfTheReleaseEndInPlaceAndRunning()
        {
            UpdateRun run = letoRuns.Value[0];
            // Each service's state file in the run's tree must begin with state 4 RUNNING.
            foreach (string name in new[] { "Evmeria Leto", "EvmeriaRegulator", "EvmeriaDataCollection", "EvmeriaGuardian" }) Assert.StartsWith("4  RUNNING", run.File("C:/Windows/services/" + name));
            Assert.True(run.Exists(Apollosoft + "ADC/Evmeria.DataCollection.exe"));
            Assert.True(run.Exists(Apollosoft + "Guardian/Evmeria.Guardian.exe"));
            Assert.True(run.Exists(Apollosoft + "SQLSuite/ApPremSQLSuite.exe"));
            Assert.Contains("runCommandFromXML: sqlsuiteinstall - SQLSuite install", run.Log);
        }

        [Fact]
        public void ReleaseRulesAndOtherClinicalSystems()
        {
            UpdateRun unlisted = RunUpdate("A12345", 21, ConfigWith("<release type=\"live\" version=\"9.9.9.9\" webreference=\"https://installers.example/IMWebService/IMKeyDelivery.asmx\" />"));
            Assert.Contains("Release: No release for version 1.0.0.0", unlisted.Log);
            Assert.DoesNotContain("LETO Events", unlisted.Log);
            Assert.Contains(unlisted.Web, l => l.Contains("\"IMKeyDeliverySuccess\"") && l.Contains("\"result\": \"True\""));

            // An empty config deletes LETO.xml, so the config cannot be parsed and the report says
            // False.
            UpdateRun noConfig = RunUpdate("A12345", 21, "");
            Assert.Contains("ConfigXml: ***FAILED*** No root elements were found in the config", noConfig.Log);
            Assert.Contains(noConfig.Web, l => l.Contains("\"IMKeyDeliverySuccess\"") && l.Contains("\"result\": \"False\""));

            // The qateam argument selects the qa release. ClinSysID 7 then stops the update, and
            // the failure is reported to the QA web service path.
            UpdateRun qa = RunUpdate("A12345", 7, null, "qateam");
            Assert.Contains("Release: qa release 1.0.0.0", qa.Log);
            Assert.Contains("Clinical System: ***FAILED*** ERROR: System is Clinical system 7 - cannot run the LETO update", qa.Log);
            Assert.DoesNotContain("LETO Events", qa.Log);
            Assert.Contains(qa.Web, l => l.Contains("\"/IMWebServiceQA/IMKeyDelivery.asmx\"") && l.Contains("\"result\": \"False\""));
        }

        [Fact]
        public void ReportIsTriedThreeTimesWhenTheWebServiceDoesNotAnswer()
        {
            // Nothing answers at this address, so every report attempt fails. The run still
            // completes and exits.
            UpdateRun run = RunUpdate("A12345", 7, ConfigWith("<release type=\"live\" version=\"1.0.0.0\" webreference=\"https://localhost:9/IMKeyDelivery.asmx\" />"));
            Assert.True(run.Exited);
            Assert.Equal(3, run.Log.Split('\n').Count(l => l.Contains("IMKeyDeliverySuccess: Not reported")));
            Assert.Contains("COMPLETE!: Overall result", run.Log);
        }

        [Fact]
        public void ShownRunStaysOpenAndManualSqlRunsTheFullSetup()
        {
            // With showui the program stays open after COMPLETE! and is killed. With manualsql the
            // SQL Server setup runs without /Q.
            UpdateRun run = RunUpdate("A12345", 21, null, "showui manualsql");
            Assert.False(run.Exited);
            Assert.Contains("Exit code 0: Setup /ACTION=Install", run.Log);
            Assert.Contains("COMPLETE!: Overall result = SUCCESS", run.Log);
        }

        [Fact]
        public void MissingSqlServerOrSqlSuiteAfterTheSetupIsAFailure()
        {
            string setup = Path.Combine(Site, "Installers/SQLEXPR_x64_ENU.exe"), sqlSuiteSetup = Path.Combine(Site, "SQLSuite/SQLSuiteSetup.exe");
            // Moving the installer away means the SQL Server setup cannot install anything.
            System.IO.File.Move(setup, setup + ".away");
            // A SQLSuite setup that ends with exit code 0 and installs nothing.
            System.IO.File.WriteAllText(Path.Combine(Site, "nothing.cs"), "class Setup { static void Main() { } }");
            // mcs compiles the empty program over SQLSuiteSetup.exe.
            Output("mcs", "-out:\"" + sqlSuiteSetup + "\" \"" + Path.Combine(Site, "nothing.cs") + "\"");
            try
            {
                UpdateRun run = RunUpdate("A12345", 21);
                Assert.Contains("ERROR: MSSQL$APOLLOMED service does not exist after install attempt.", run.Log);
                Assert.Contains("SQLSuiteInstall: ***FAILED*** Failed to install SQLSuite", run.Log);
                Assert.Contains(run.Web, l => l.Contains("\"ReturnSQLServer2012InstallLog\"") && l.Contains("\"result\": \"False\""));
                // No SQL is journaled once neither SQL Server nor SQLSuite is in place.
                Assert.Empty(run.Sql);
            }
            finally
            {
                // Runs even when an assertion fails: the installer is moved back and also copied
                // over the compiled SQLSuite setup, so later runs do not meet the empty program.
                System.IO.File.Move(setup + ".away", setup);
                System.IO.File.Copy(setup, sqlSuiteSetup, true);
            }
        }

        [Fact]
        public void Z00NatCodeUninstallsAndEveryCustomCommandRuns()
        {
            // Written into Site so that the custom.sql file element added below downloads it.
            System.IO.File.WriteAllText(Path.Combine(Site, "custom.sql"), "DROP TABLE IF EXISTS public.\"CUSTOM\"; CREATE TABLE public.\"CUSTOM\" (\"NAME\" varchar(20));");
            // Each entry below is appended to this prefix and closed with " />", giving one live
            // command element per method.
            string command = "<command releasetype=\"live\" title=\"t\" method=";
            string commands = string.Join("", new[] {
                "\"CreateApolloIni \" name=\"n\"", "\"sqlsuiteinstall\" name=\"n\"", "\"executeexecutable\" name=\"n\" value1=\"true\"", "\"executeexecutable\" name=\"n\" value1=\"false\"",
                "\"executemsi\" name=\"n\" value2=\"leto.msi\" value3=\"QUIET=1\"", "\"pgconfupdate\" name=\"n\" value1=\"work_mem = 32MB\" value2=\"leto.practice = 'z'\"",
                "\"installservice\" name=\"TestService\" value1=\"C:\\Test\\test.exe\"", "\"startservice\" name=\"TestService\" value1=\"0\" value2=\"1000\"",
                "\"stopservice\" name=\"TestService\" value1=\"x\" value2=\"1000\"", "\"stopservice\" name=\"TestService\" value1=\"0\" value2=\"1000\"",
                "\"checkservice\" name=\"TestService\" value1=\"0\"", "\"checkservicestatusfinal\" name=\"TestService\" value1=\"0\" value2=\"1000\"",
                "\"installservice\" name=\"OldService\" value1=\"old.exe\"", "\"uninstallservice\" name=\"OldService\"", "\"nosuchmethod\" name=\"n\"",
                "\"downloadfiles\" name=\"n\"", "\"rundownloadedpgsqlfiles\" name=\"n\"", "\"runcustomsqlfromxml\" name=\"n\" value1=\"AddCustom\"",
                "\"updateregulatorlteconfigaws\" name=\"n\"", "\"updateregulatorconfigaws\" name=\"n\"", "\"updateapolloemisserviceexeconfig\" name=\"n\"",
                "\"apolloadc\" name=\"n\"", "\"apolloguardian\" name=\"n\"", "\"restartpostgres\" name=\"n\"", "\"checka3status\" name=\"n\"",
                "\"readinlogfile\" name=\"n\" value1=\"custom.log\" value3=\"false\"" }.Select(c => command + c + " />"));
            // The text between "<releases>" and the qa release is taken from the default LETO.xml.
            // Every "</release>" in it gains two file elements, one downloadable and one that
            // answers 404.
            string release = System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LETO.xml")).Split(new[] { "<releases>", "<release type=\"qa\"" }, StringSplitOptions.None)[1]
                .Replace("</release>", "<file url=\"https://installers.example/IMWebsite/custom.sql\" folder=\"C:\\Custom\" /><file url=\"https://installers.example/IMWebsite/missing.sql\" folder=\"C:\\Custom\" /></release>");
            UpdateRun run = RunUpdate("Z00123", 21, ConfigWith(release, commands, "<sql releasetype=\"live\" name=\"AddCustom\">INSERT INTO public.\"CUSTOM\" VALUES ('added')</sql>"), "", folder =>
            {
                // Before the update runs, prepare creates the MSSQL$APOLLOMED service, writes an
                // empty leto.msi and puts custom.log in the app folder. The assertions below then
                // show whether the run removed them or used them.
                Output(Path.Combine(Stubs, "sc"), "create MSSQL$APOLLOMED binPath= sqlservr.exe", folder);
                System.IO.File.WriteAllText(Path.Combine(folder, "leto.msi"), "");
                System.IO.File.WriteAllText(Path.Combine(folder, "app/custom.log"), "custom log line");
            });

            Assert.False(run.Exists("C:/Windows/services/EvmeriaRegulator"));
            Assert.False(run.Exists("C:/Windows/services/MSSQL$APOLLOMED"));
            Assert.DoesNotContain(run.Web, l => l.Contains("ReturnSQLServer2012InstallLog"));
            // The executeexecutable entries are logged under their value1, so "true" and "false"
            // tell the two outcomes apart.
            Assert.Contains("true: Exit code 0", run.Log);
            Assert.Contains("false: ***FAILED*** Exit code 1", run.Log);
            Assert.Contains("leto.msi QUIET=1", run.File("C:/Windows/Installer/installed.txt"));
            string conf = run.File("C:/Program Files/PostgreSQL/9.6/data/postgresql.conf");
            Assert.Contains("\nwork_mem = 32MB", conf);
            // A setting that was not already in postgresql.conf is appended at the end.
            Assert.EndsWith("\nleto.practice = 'z'", conf.Trim());
            Assert.Contains("There was an error with this xml entry", run.Log);
            Assert.StartsWith("4  RUNNING", run.File("C:/Windows/services/TestService"));
            Assert.False(run.Exists("C:/Windows/services/OldService"));
            Assert.Contains("runCommandFromXML: ***FAILED*** FAILED: Unknown type of 'nosuchmethod'", run.Log);
            Assert.Contains("Download: ***FAILED*** FAILED https://installers.example/IMWebsite/missing.sql: The remote server returned an error: (404)", run.Log);
            // The custom SQL from the config ran against the table that the downloaded custom.sql
            // created.
            Assert.Equal("added", Psql("SELECT \"NAME\" FROM public.\"CUSTOM\""));
            Assert.DoesNotContain("EDTV2_Schema.sql: psql", run.Log);
            Assert.Contains("custom.log: custom log line", run.Log);
            Assert.Contains("<add key=\"NatCode\" value=\"Z00123\" />", run.File(Apollosoft + "EDT/Evmeria.Orpheus.Service.RegulatorLte.exe.config"));
            Assert.Contains("A3Status: Not an A3 machine", run.Log);
        }

        [Fact]
        public void MissingSqlScriptIsAFailure()
        {
            // A missing script gives exactly one result, and that result is unsuccessful. Single
            // throws if there are none or several.
            Assert.False(Common.SQL_FromFile(Path.GetTempPath(), "no-such-script.sql").Item2.Single().Success);
        }
    }
}
