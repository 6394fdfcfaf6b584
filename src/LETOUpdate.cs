/*
 * Runs a one-shot update of a LETO clinical-system installation from inside a Windows Forms
 * window, with the entire sequence executed synchronously by the form's Load handler. Load reads
 * command-line switches, gathers machine and practice details, loads an XML config and then stops
 * services, applies PostgreSQL changes, optionally installs and populates a SQL Server instance,
 * updates helper services, runs config-driven custom commands and restarts everything. Each helper
 * from EvmeriaIMUpdate_Common.Common returns a collection of log rows that LoggingCol replays
 * through Logging. Logging writes each row to the on-screen text box and to a log file, and keeps
 * the shared fields returnMessage, errorMessages and Result up to date. WebServiceUpdate then
 * reports that accumulated summary and the overall result to a web service before the form closes
 * itself in hidden mode.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Security.Principal;
using System.Linq;
using System.Threading;

namespace RallaZa
{
    public class LETOUpdate : System.Windows.Forms.Form
    {
        /// <summary>
        /// Pipe-separated summary built only from log rows flagged returnToDash, later sent to the
        /// web service by WebServiceUpdate.
        /// </summary>
        private System.String returnMessage;
        /// <summary>
        /// Every failed log row is appended here so the full failure list can be repeated at the
        /// end of the run.
        /// </summary>
        private System.String errorMessages;
        private bool showUI = false;
        private bool ranAsAdmin = false;
        private System.String releaseType = "unknown";
        private System.String LogLMISessionName = "unknown";
        XDocument Config;
        /// <summary>
        /// Overall outcome; it starts true and Logging sets it to false on the first failed row,
        /// and nothing sets it back to true.
        /// </summary>
        private bool Result = true;
        private System.String NatCode = "unknown";
        private System.String userName = "unknown";
        private System.String machineName = "unknown";
        private string InstallerVersion = "version unknown";
        /// <summary>
        /// Stays 0 until getClinSysID fills it in; Load only runs the LETO steps for the IDs 21 or
        /// 25.
        /// </summary>
        private Int32 ClinSysID = 0;
        private System.String ClinSysName = "unknown";
        private bool QA = false;
        private string webReference = "UNKNOWN";
        private string connectionString = "UNKNOWN";
        /// <summary>
        /// Set from a "retries=" or "/retries=" command-line argument.
        /// </summary>
        private int retries = 10;
        private bool manualSQLServerInstall = false;
        /// <summary>
        /// Outcome of the SQL Server install check, reported through ReturnSQLServer2012InstallLog;
        /// it becomes false only when the MSSQL$APOLLOMED service is still missing after the
        /// install attempt.
        /// </summary>
        private bool SQLResult = true;
        private TextBox textBoxDetails;
        private System.ComponentModel.IContainer components = null;

        public LETOUpdate()
        {
            // Builds the text box and hooks LETOUpdate_Load to the Load event, so showing the form
            // is what starts the update.
            InitializeComponent();
        }

        /// <summary>
        /// Performs the whole update on the UI thread, so every Logging call forces a Refresh to
        /// keep the window painted while the handler is still running.
        /// </summary>
        private void LETOUpdate_Load(object sender, EventArgs e)
        {
            // Removes the previous log file first, so Logging begins a new file with a "Log
            // started" line on every run.
            EvmeriaIMUpdate_Common.Common.removeLogFile(Application.StartupPath);

            // Switches are matched case-insensitively with Contains, so prefixes such as "/" or
            // "-" are accepted. GetCommandLineArgs also returns the program path as its first
            // element.
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (arg.ToLower().Contains("showui")) {
                    showUI = true;
                } else if ( arg.ToLower().Contains("qateam")) {
                    QA = true;
                } else if (arg.ToLower().Contains("retries")) {
                    try
                    {
                        // For "retries=5" this parses "5". For "/retries=5" it leaves "/5",
                        // int.Parse throws, and the catch strips "/retries=" to get 5.
                        retries = int.Parse(arg.ToLower().Replace("retries=", ""));
                    } catch
                    {
                        retries = int.Parse(arg.ToLower().Replace("/retries=", ""));
                    }
                } else if ( arg.ToLower().Contains("manualsql")) {
                    manualSQLServerInstall = true;
                }
            }

            // Without showui the form is hidden and minimized, so the update runs with no visible
            // window; with showui the window is restored and shown in the taskbar.
            if (!showUI) { Visible = false; ShowIcon = false; WindowState = FormWindowState.Minimized; } else { ShowInTaskbar = true; ShowIcon = true; WindowState = FormWindowState.Normal; }; Refresh();

            // Each getter returns a Tuple whose Item1 is the value and whose Item2 is its log
            // rows. The value goes into a field and the rows are replayed through LoggingCol.
            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> natCodeLoggingCol = EvmeriaIMUpdate_Common.Common.getNatCode();
            NatCode = natCodeLoggingCol.Item1;
            LoggingCol(natCodeLoggingCol.Item2);

            Tuple<int, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> clinSysIDLoggingCol = EvmeriaIMUpdate_Common.Common.getClinSysID();
            ClinSysID = clinSysIDLoggingCol.Item1;
            LoggingCol(clinSysIDLoggingCol.Item2);

            // Must come after getClinSysID, because the name is looked up from the ClinSysID just
            // assigned.
            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> clinSysNameLoggingCol = EvmeriaIMUpdate_Common.Common.getClinSysName(ClinSysID);
            ClinSysName = clinSysNameLoggingCol.Item1;
            LoggingCol(clinSysNameLoggingCol.Item2);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> userNameLoggingCol = EvmeriaIMUpdate_Common.Common.getUserName();
            userName = userNameLoggingCol.Item1;
            LoggingCol(userNameLoggingCol.Item2);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> machineNameLoggingCol = EvmeriaIMUpdate_Common.Common.getMachineName();
            machineName = machineNameLoggingCol.Item1;
            LoggingCol(machineNameLoggingCol.Item2);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> logLMISessionNameLoggingCol = EvmeriaIMUpdate_Common.Common.LogLMISessionID();
            LogLMISessionName = logLMISessionNameLoggingCol.Item1;
            LoggingCol(logLMISessionNameLoggingCol.Item2);

            Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> ranAsAdminLoggingCol = EvmeriaIMUpdate_Common.Common.ranAsAdmin();
            ranAsAdmin = ranAsAdminLoggingCol.Item1;
            LoggingCol(ranAsAdminLoggingCol.Item2);

            EvmeriaIMUpdate_Common.Common.DeleteEvmeriaSupport();

            // This string is sent to the web service as the installer version.
            InstallerVersion = Application.ProductVersion + " - LETO update";

            // open Document
            Tuple<XDocument, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> readXMLconfigLoggingCol = EvmeriaIMUpdate_Common.Common.readXMLconfig(Application.ProductName, "LETO");
            Config = readXMLconfigLoggingCol.Item1;
            LoggingCol(readXMLconfigLoggingCol.Item2);

            // check for error loading the config
            if (Config.Root != null)
            {
                Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> checkVersionLoggingCol = EvmeriaIMUpdate_Common.Common.checkVersion(Application.ProductVersion, Config, QA);
                releaseType = checkVersionLoggingCol.Item1;
                LoggingCol(checkVersionLoggingCol.Item2);

                Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getWebReferenceloggingCol = EvmeriaIMUpdate_Common.Common.getWebReference(Config, releaseType);
                webReference = getWebReferenceloggingCol.Item1;
                LoggingCol(getWebReferenceloggingCol.Item2);

                // An empty release type from checkVersion stops the update here, even though the
                // web reference has already been looked up with it.
                if (!string.IsNullOrEmpty(checkVersionLoggingCol.Item1))
                {
                    LoggingCol(EvmeriaIMUpdate_Common.Common.getN3FacingIP());

                    // check the clinical system
                    if (ClinSysID == 21 || ClinSysID == 25)
                    { 

                        Logging("Clinical System", "LETO Events to follow", true, false);

                        // The LETO and regulator services are stopped and the two processes are
                        // checked before files are downloaded and the PostgreSQL config is
                        // changed.
                        LoggingCol(EvmeriaIMUpdate_Common.Common.checkServiceStatus("Evmeria Leto", 0));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.StopService("Evmeria Leto", 3, 5000));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.StopService("EvmeriaRegulator", 3, 5000));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.checkProcessSTOPPED("SQSRunner.exe").Item2);
                        LoggingCol(EvmeriaIMUpdate_Common.Common.checkProcessSTOPPED("ApPremSQLSuite.exe").Item2);
                        LoggingCol(EvmeriaIMUpdate_Common.Common.downloadFilesLETO(Config, releaseType.ToLower()));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.updatePostgresqlConf());
                        LoggingCol(EvmeriaIMUpdate_Common.Common.checkServiceStatus("Evmeria Leto", 0));

                        // restart SQL tweaks
                        LoggingCol(EvmeriaIMUpdate_Common.Common.restartPostGres());

                        // see if alter/update/addcolumn can be done and if not run it the old way
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"DATA_TOLERANCE\" timestamp;", "Add_Col_DATA_TOLERANCE", ClinSysID);
                        LoggingCol(sqlResult.Item2);
                        if (!sqlResult.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"DATA_TOLERANCE\" timestamp;", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Add_Col_DATA_TOLERANCE.sql", "acrweb")); }
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult2 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"READY_TO_RUN\" bit(1)", "Add_Col_READY_TO_RUN", ClinSysID);
                        LoggingCol(sqlResult2.Item2);
                        if (!sqlResult2.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"READY_TO_RUN\" bit(1)", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Add_Col_READY_TO_RUN.sql", "acrweb")); }
                        // The existing PK_CONTACT constraint is dropped before the next statement
                        // adds a new primary key with that same name. In PostgreSQL the add fails
                        // while a constraint of that name still exists.
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult3 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"CONTACT\" DROP CONSTRAINT \"PK_CONTACT\";", "Drop_Constraint_PK_CONTACT", ClinSysID);
                        LoggingCol(sqlResult3.Item2);
                        if (!sqlResult3.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"CONTACT\" DROP CONSTRAINT \"PK_CONTACT\";", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Drop_Constraint_PK_CONTACT.sql", "acrweb")); }
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult4 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"CONTACT\" ADD CONSTRAINT \"PK_CONTACT\" PRIMARY KEY (\"PERSONID\", \"TYPE\", \"KEY\");", "Add_Constraint_PK_CONTACT", ClinSysID);
                        LoggingCol(sqlResult4.Item2);
                        if (!sqlResult4.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"CONTACT\" ADD CONSTRAINT \"PK_CONTACT\" PRIMARY KEY (\"PERSONID\", \"TYPE\", \"KEY\");", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Add_Constraint_PK_CONTACT.sql", "acrweb")); }
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult5 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"PR_GUID\" character varying(50);", "Add_Col_PRACTICE_PR_GUID", ClinSysID);
                        LoggingCol(sqlResult5.Item2);
                        if (!sqlResult5.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"PRACTICE\" ADD COLUMN \"PR_GUID\" character varying(50);", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Add_Col_PRACTICE_PR_GUID.sql", "acrweb")); }
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult6 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"EVENT\" alter column \"READ_CODE\" TYPE character varying(50) COLLATE pg_catalog.\"C\";", "Alter_Col_EVENT_READ_CODE", ClinSysID);
                        LoggingCol(sqlResult6.Item2);
                        if (!sqlResult6.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"EVENT\" alter column \"READ_CODE\" TYPE character varying(50) COLLATE pg_catalog.\"C\";", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Alter_Col_EVENT_READ_CODE.sql", "acrweb")); }
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult7 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("ALTER TABLE public.\"ENCOUNTER\" alter column \"ENC_READ_CODE\" TYPE character varying(50) COLLATE pg_catalog.\"C\";", "Alter_Col_ENCOUNTER_ENC_READ_CODE", ClinSysID);
                        LoggingCol(sqlResult7.Item2);
                        if (!sqlResult7.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "ALTER TABLE public.\"ENCOUNTER\" alter column \"ENC_READ_CODE\" TYPE character varying(50) COLLATE pg_catalog.\"C\";", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Alter_Col_ENCOUNTER_ENC_READ_CODE.sql", "acrweb")); }
                        Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> sqlResult8 = EvmeriaIMUpdate_Common.Common.runPostGresSQLcmdWithResult("TRUNCATE TABLE sqlsuite.\"APSQLLOCKS\"", "Clear_APSQLLOCKS", ClinSysID);
                        LoggingCol(sqlResult8.Item2);
                        if (!sqlResult8.Item1) { LoggingCol(EvmeriaIMUpdate_Common.Common.OLDrunPostGresSQL(null, "TRUNCATE TABLE sqlsuite.\"APSQLLOCKS\"", @"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\Clear_APSQLLOCKS.sql", "acrweb")); }

                        // create SQSHosts.ini file
                        LoggingCol(EvmeriaIMUpdate_Common.Common.createSQSHostsIni(NatCode));

                        // update EvmeriaEMISServiceExe.config
                        LoggingCol(EvmeriaIMUpdate_Common.Common.updateEvmeriaEMISServiceExeConfig(Config, releaseType, NatCode));

                        Logging("Clinical System", "LETO Events Complete", true, false);

                        // The regulator config steps run for every practice code, including those
                        // where the regulator service is later uninstalled.
                        LoggingCol(EvmeriaIMUpdate_Common.Common.updateRegulatorConfigAWS_NatCode(NatCode));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.updateRegulatorConfigAWS(Config, releaseType, NatCode));

                        // The match is a case-insensitive "z00" anywhere in NatCode; such
                        // practices skip SQL Server and instead have the regulator and
                        // MSSQL$APOLLOMED services uninstalled.
                        if (!NatCode.ToLower().Contains("z00")) {

                            // check if MSSQL$APOLLOMED exists, if it doesnt then run SQLServer2012 install
                            if (EvmeriaIMUpdate_Common.Common.checkServiceExists("MSSQL$APOLLOMED") == "true")
                            {
                                Logging("SQLEXPR2012", "MSSQL$APOLLOMED service already exists. SQLEXPR2012 download & install not required.", true, true);
                            }
                            else
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.downloadSQLEXPR2012(@"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\", "https://installers.example/IMWebsite/Installers/"));
                                // The manualsql switch takes precedence over showui when choosing
                                // the mode value passed to installSQLEXPR2012.
                                if (manualSQLServerInstall)
                                {
                                    LoggingCol(EvmeriaIMUpdate_Common.Common.installSQLEXPR2012(@"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\", 3));
                                }
                                else if (showUI)
                                {
                                    LoggingCol(EvmeriaIMUpdate_Common.Common.installSQLEXPR2012(@"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\", 2));
                                }
                                else
                                {
                                    LoggingCol(EvmeriaIMUpdate_Common.Common.installSQLEXPR2012(@"C:\EvmeriaShared\EvmeriaSoft\InstallScripts\", 1));
                                }
                            
                            }

                            // check mssql service before running SQL commands
                            if ( EvmeriaIMUpdate_Common.Common.checkServiceExists("MSSQL$APOLLOMED") == "true")
                            {
                                // The first connection string comes from checkSQLLoginMaster and
                                // is used for the SA reset and for creating EDTV2 from the master
                                // database.
                                Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> checkLoginMasterloggingCol = EvmeriaIMUpdate_Common.Common.checkSQLLoginMaster();
                                connectionString = checkLoginMasterloggingCol.Item1;
                                LoggingCol(checkLoginMasterloggingCol.Item2);

                                LoggingCol(EvmeriaIMUpdate_Common.Common.StartService("MSSQL$APOLLOMED", 0, 60000));
                                LoggingCol(EvmeriaIMUpdate_Common.Common.EnableSqlServerTcp(".", "APOLLOMED", "2012", 11));

                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQL(connectionString, EvmeriaIMUpdate_Common.Common.SQL_IM1_Reset_SA_Password(), "SQL_IM1_Reset_SA_Password", 0));

                                Logging("EDTV2", "Creating database...", true, false);
                                // The IF NOT EXISTS guard makes this safe to run on every update:
                                // an existing EDTV2 database is left in place.
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQL(connectionString, "Use [master] IF NOT EXISTS(SELECT name FROM master.dbo.sysdatabases WHERE ('[' + name + ']' = '[EDTV2]' OR name = 'EDTV2')) Begin CREATE DATABASE [EDTV2]; End", "EDTV2_Schema", 0));


                                // The connection string is replaced with the one from
                                // checkSQLLogin before the EDTV2 scripts run. Every later SQL
                                // Server step in this block uses this second string.
                                checkLoginMasterloggingCol = EvmeriaIMUpdate_Common.Common.checkSQLLogin();
                                connectionString = checkLoginMasterloggingCol.Item1;
                                LoggingCol(checkLoginMasterloggingCol.Item2);

                                Logging("EDTV2", "Updating database...", true, false);
                                // The SQL text comes back in Item1 and the read's log rows in
                                // Item2; Item1 is passed straight to executeSQLV2 in the next
                                // steps.
                                Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> SQL_FromFileLoggingCol = EvmeriaIMUpdate_Common.Common.SQL_FromFile(@"C:\Program Files (x86)\Apollosoft\EDT\DatabaseScripts", "EDTV2_Schema.sql");
                                LoggingCol(SQL_FromFileLoggingCol.Item2);
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQLV2(connectionString, SQL_FromFileLoggingCol.Item1, "EDTV2_Schema"));
                                Logging("EDTV2", "Adding data to EDTV2...", true, false);
                                SQL_FromFileLoggingCol = EvmeriaIMUpdate_Common.Common.SQL_FromFile(@"C:\Program Files (x86)\Apollosoft\EDT\DatabaseScripts", "EDTV2_Data.sql");
                                LoggingCol(SQL_FromFileLoggingCol.Item2);
                                // Single quotes in NatCode are doubled before it replaces the
                                // placeholder, so a code such as AB'C1 is inserted as AB''C1 and
                                // stays inside the SQL string literal.
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQLV2(connectionString, SQL_FromFileLoggingCol.Item1.Replace("***PRACTICECODE***", NatCode.Replace("'", "''")), "EDTV2_Data"));

                                // These four login and user statements go through
                                // executeSQLWarningOnly, not the executeSQL call used for the SA
                                // reset.
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQLWarningOnly(connectionString, EvmeriaIMUpdate_Common.Common.SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM(), "SQL_IM1_CreateLogin_NTAUTHORITYSYSTEM", 0));
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQLWarningOnly(connectionString, EvmeriaIMUpdate_Common.Common.SQL_IM1_CreateUser_NTAUTHORITYSYSTEM(), "SQL_IM1_CreateUser_NTAUTHORITYSYSTEM", 0));
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQLWarningOnly(connectionString, EvmeriaIMUpdate_Common.Common.SQL_IM1_AlterUser_NTAUTHORITYSYSTEM(), "SQL_IM1_AlterUser_NTAUTHORITYSYSTEM", 0));
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeSQLWarningOnly(connectionString, EvmeriaIMUpdate_Common.Common.SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM(), "SQL_IM1_EXEC_sp_addrolemember_NTAUTHORITYSYSTEM", 0));

                                LoggingCol(EvmeriaIMUpdate_Common.Common.setSourceConfigValues(Config, releaseType, connectionString));
                                LoggingCol(EvmeriaIMUpdate_Common.Common.setLoaderTypeRunDuration(Config, releaseType, connectionString));

                                // The regulator service is installed only when MSSQL$APOLLOMED
                                // exists, and only after the database and its config values are in
                                // place.
                                LoggingCol(EvmeriaIMUpdate_Common.Common.InstallService("EvmeriaRegulator", @"C:\Program Files (x86)\Apollosoft\EDT\Evmeria.Orpheus.Service.Regulator.exe"));
                            }
                            else
                            {
                                Logging("SQLEXPR2014", "ERROR: MSSQL$APOLLOMED service does not exist after install attempt.", false, true);
                                SQLResult = false;
                            }

                        } else
                        {
                            Logging("SQLEXPR2012", "Skipping SQL Server install as the nat code begins with Z00.", true, true);
                            LoggingCol(EvmeriaIMUpdate_Common.Common.UninstallService("EvmeriaRegulator"));
                            LoggingCol(EvmeriaIMUpdate_Common.Common.UninstallService("MSSQL$APOLLOMED"));
                        }

                        // call IMKeyDelivery update for MSSQL$APOLLOMED install result
                        if (!NatCode.ToLower().Contains("z00")) LoggingCol(EvmeriaIMUpdate_Common.Common.ReturnSQLServer2012InstallLog(NatCode, ClinSysID, SQLResult, webReference));

                        // update ADC service & exe
                        LoggingCol(EvmeriaIMUpdate_Common.Common.StopService("EvmeriaDataCollection", 3, 5000));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.evmeriaADC(releaseType));

                        // update Guardian service & exe
                        LoggingCol(EvmeriaIMUpdate_Common.Common.StopService("EvmeriaGuardian", 3, 5000));
                        LoggingCol(EvmeriaIMUpdate_Common.Common.evmeriaGuardian(releaseType));
                        // Config-driven custom commands run last in the LETO branch, after the
                        // built-in steps, and only for this clinical system.
                        runCommandsFromXML(Config, releaseType, ClinSysID, NatCode, ClinSysName, QA);


                    }
                    else
                    {

                        Logging("Clinical System", "ERROR: System is " + ClinSysName + " - cannot run the LETO update", false, true);
                    }

                    // start the regulator
                    if (!NatCode.ToLower().Contains("z00")) LoggingCol(EvmeriaIMUpdate_Common.Common.StartService("EvmeriaRegulator", 3, 60000));

                    // start services
                    LoggingCol(EvmeriaIMUpdate_Common.Common.StartService("EvmeriaDataCollection", 3, 60000));
                    LoggingCol(EvmeriaIMUpdate_Common.Common.StartService("EvmeriaGuardian", 3, 60000));
                    LoggingCol(EvmeriaIMUpdate_Common.Common.StartService("Evmeria Leto", 3, 60000));

                    // check services are running before exiting 
                    LoggingCol(EvmeriaIMUpdate_Common.Common.checkServiceStatusFinal("Evmeria Leto", 3, 60000));
                    if (!NatCode.ToLower().Contains("z00")) LoggingCol(EvmeriaIMUpdate_Common.Common.checkServiceStatusFinal("EvmeriaRegulator", 3, 60000));
                  
                    // check if its A3 and set IM_KEYS
                    LoggingCol(EvmeriaIMUpdate_Common.Common.checkA3Status());

                }
            }
            else
            {
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }
            
            // Reporting runs on every path, including when the config could not be loaded.
            WebServiceUpdate();

            // In hidden mode the application exits once reporting is done; with showui the window
            // stays open so the log can be read.
            if (!showUI)
            {
                Application.Exit();
                Close();
            }

        }

        /// <summary>
        /// Sends the summary and the overall Result to the web service, then writes the final
        /// result line and sets the window title.
        /// </summary>
        private void WebServiceUpdate()
        {

            try
            { 
                // update web service with result (it may return false if one of the methods doesnt exist - that must be in sync with the deployment schedule - so retry a few times)
                bool imKeyDeliverySuccess = false;
                // There are at most three attempts, each followed by a 30-second sleep if it
                // fails. Three failures therefore add about 90 seconds before the loop gives up.
                int count = 3;
                while (!imKeyDeliverySuccess && count>0)
                {
                    // The summary is flattened for the call: apostrophes are removed, line breaks
                    // become " | ", and " END." is appended.
                    Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> deliverySucessLoggingCol = EvmeriaIMUpdate_Common.Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(System.Environment.NewLine, " | ")+" END.", Result, webReference);
                    imKeyDeliverySuccess = deliverySucessLoggingCol.Item1;
                    LoggingCol(deliverySucessLoggingCol.Item2);
                    count--;
                    if (!imKeyDeliverySuccess) Thread.Sleep(30000);
                }
                

                // Result's "True"/"False" text is turned into "SUCCESS" or "FAILED check log".
                Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
                this.Text = Application.ProductName + " - Update completed successfully!";
                if (!Result)
                {
                    // This line is logged as a success, so repeating the failures does not count
                    // as a failure again.
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    this.Text = "EMIS - Update completed with ERRORS!";
                }
            } catch ( Exception)
            {
                // Any exception during reporting ends the application, whether or not the form is
                // visible.
                Application.Exit();
                Close();
            }

        }

        /// <summary>
        /// Central sink for every log row. It appends to the text box, appends to
        /// EvmeriaIMUpdate.log beside the executable, feeds the dashboard summary when returnToDash
        /// is set, and clears Result when success is false.
        /// </summary>
        private void Logging(String eventStr, String messageStr, bool success, bool returnToDash)
        {
            // append into dos box
            textBoxDetails.Text = textBoxDetails.Text + DateTime.Now + " - " + eventStr + ": " + messageStr + System.Environment.NewLine;
            // Moving the caret to the end and scrolling keeps the newest line in view; Refresh
            // repaints because the UI thread is busy running the update.
            textBoxDetails.SelectionStart = textBoxDetails.TextLength;
            textBoxDetails.ScrollToCaret();
            Refresh();

            // write to physical log
            try
            {
                string path = Application.StartupPath + "\\EvmeriaIMUpdate.log";
                // A missing file is created with a header line first, and then the entry is
                // appended in a separate writer.
                if (!File.Exists(path))
                {
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        sw.WriteLine(DateTime.Now + " - Log started");
                    }
                }
                {
                    using (StreamWriter sw = File.AppendText(path))
                    {
                        if (success)
                        {
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            // Failures are tagged ***FAILED*** in the file and also collected in
                            // errorMessages for the end-of-run recap.
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                            errorMessages = errorMessages + System.Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                        }
                    }
                }
            }
            catch { }

            if (returnToDash)
            {
                // Only the summary copy is shortened. A 250-character message becomes its first
                // 200 characters plus "..." (203 in all), while a 201-character message is kept
                // whole.
                if (messageStr.Length > 201)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";
                if (messageStr.Length > 3980) messageStr = messageStr.Substring(0, 3980);
            }

            // A failed row clears Result whether or not it was sent to the dashboard summary.
            if (!success)
            {
                Result = false;
            }
        }

        /// <summary>
        /// Replays each row from a helper's log collection through Logging in the order returned,
        /// so those rows also feed the summary and the overall result.
        /// </summary>
        private void LoggingCol(EvmeriaIMUpdate_Common.Common.LoggingObjCollection loggingCol)
        {
            // for each logging item returned call logging function above
            foreach (EvmeriaIMUpdate_Common.Common.LoggingObj loggingRow in loggingCol.ToList())
            {
                string EventStr = loggingRow.EventStr;
                string MessageStr = loggingRow.MessageStr;
                bool Success = loggingRow.Success;
                bool ReturnToDash = loggingRow.ReturnToDash;

                // dump to log file
                Logging(EventStr, MessageStr, Success, ReturnToDash);

                Refresh();
            }
        }

        /// <summary>
        /// Runs the command elements under customcommands in document order, taking only those
        /// whose releasetype attribute matches the release type, and maps each method name to a
        /// helper call. A bad entry is logged as a failure and the loop moves on to the next.
        /// </summary>
        public void runCommandsFromXML(XDocument Config, string releaseType, int clinSysID, string practiceCode, string clinSysName, bool QA)
        {
            try
            {
                // create a variable for each command field to be passed over
                foreach (XElement command in Config.Descendants("customcommands").Elements("command"))
                {
                    string method;
                    string name;
                    string title;
                    string value1;
                    string value2;
                    string value3;
                    string value4;
                    string value5;
                    string value6;
                    string value7;
                    string value8;
                    string value9;

                    try
                    {
                        // The attribute must equal the lowercased release type exactly. A command
                        // with no releasetype attribute throws here, and that is caught below as
                        // an entry error.
                        if (command.Attribute("releasetype").Value == releaseType.ToLower())
                        {
                            // method, name and title are required: a missing one throws and the
                            // entry is logged as a failure. value1 to value9 are optional and
                            // default to an empty string.
                            method = command.Attribute("method").Value;
                            name = command.Attribute("name").Value;
                            title = command.Attribute("title").Value;
                            try { value1 = command.Attribute("value1").Value; } catch (Exception) { value1 = ""; }
                            try { value2 = command.Attribute("value2").Value; } catch (Exception) { value2 = ""; }
                            try { value3 = command.Attribute("value3").Value; } catch (Exception) { value3 = ""; }
                            try { value4 = command.Attribute("value4").Value; } catch (Exception) { value4 = ""; }
                            try { value5 = command.Attribute("value5").Value; } catch (Exception) { value5 = ""; }
                            try { value6 = command.Attribute("value6").Value; } catch (Exception) { value6 = ""; }
                            try { value7 = command.Attribute("value7").Value; } catch (Exception) { value7 = ""; }
                            try { value8 = command.Attribute("value8").Value; } catch (Exception) { value8 = ""; }
                            try { value9 = command.Attribute("value9").Value; } catch (Exception) { value9 = ""; }


                            // create execution type from the method and send through variables as required
                            Logging("runCommandFromXML", method + " - " + title, true, false);

                            // Method names are compared after lowercasing and trimming, so
                            // "StopService " in the XML still matches "stopservice".
                            if (method.ToLower().Trim() == "createapolloini")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.createEvmeriaINI(practiceCode, "Unknown", ",,,,,"));
                                
                            } else if (method.ToLower().Trim() == "sqlsuiteinstall")
                            {
                                // SQLSuite is downloaded and installed only when it is not already
                                // present, and it is checked again afterwards so a silent install
                                // failure is still logged as a failure.
                                if (!EvmeriaIMUpdate_Common.Common.isSQLSuiteInstalled())
                                {
                                    LoggingCol(EvmeriaIMUpdate_Common.Common.downloadSQLSuiteFiles(Config, releaseType.ToLower(), clinSysName));
                                    LoggingCol(EvmeriaIMUpdate_Common.Common.evmeriaSQLSuiteInstall(releaseType.ToLower(), ClinSysID, Config, false));
                                    if (!EvmeriaIMUpdate_Common.Common.isSQLSuiteInstalled()) Logging("SQLSuiteInstall", "Failed to install SQLSuite", false, true);
                                }
                                else
                                {
                                    Logging("SQLSuiteInstall", "Install not required", true, true);
                                }

                            } else if (method.ToLower().Trim() == "executeexecutable")
                            {
                                // value2 is passed as the first argument and value1 as the second.
                                LoggingCol(EvmeriaIMUpdate_Common.Common.executeExecutable(value2, value1, value3, 180000));
                                
                            } else if (method.ToLower().Trim() == "executemsi")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.RunInstallMSIWithArgs(value1, value2, value3));
                                
                            } else if (method.ToLower().Trim() == "pgconfupdate")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.updatePostgresqlConfAll(value1, value2, value3, value4, value5, value6));
                                
                            } else if (method.ToLower().Trim() == "stopservice")
                            {
                                // value1 and value2 must be integers here; int.Parse throws on
                                // empty or non-numeric text, and the entry is then logged as an
                                // error.
                                LoggingCol(EvmeriaIMUpdate_Common.Common.StopService(name, int.Parse(value1), int.Parse(value2)));
                                
                            } else if (method.ToLower().Trim() == "startservice")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.StartService(name, int.Parse(value1), int.Parse(value2)));
                                
                            } else if (method.ToLower().Trim() == "checkservice")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.checkServiceStatus(name, int.Parse(value1)));
                                
                            }
                            else if (method.ToLower().Trim() == "checkservicestatusfinal")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.checkServiceStatusFinal(name, int.Parse(value1), int.Parse(value2)));

                            }
                            else if (method.ToLower().Trim() == "uninstallservice")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.UninstallService(name));
                                
                            } else if (method.ToLower().Trim() == "installservice"){
                                
                                LoggingCol(EvmeriaIMUpdate_Common.Common.InstallService(name, value1));
                                
                            } else if (method.ToLower().Trim() == "downloadfiles")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.downloadFiles(Config, releaseType, ""));
                                
                            } else if (method.ToLower().Trim() == "updateregulatorlteconfigaws")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.updateRegulatorLteConfigAWS(Config, releaseType, practiceCode));
                                
                            } else if (method.ToLower().Trim() == "runcustomsqlfromxml")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.runCustomSQLFromXML(Config, releaseType, value1, clinSysID));
                                
                            } else if (method.ToLower().Trim() == "restartpostgres")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.restartPostGres());
                                
                            } else if (method.ToLower().Trim() == "updateregulatorconfigaws")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.updateRegulatorConfigAWS(Config, releaseType, practiceCode));
                                
                            } else if (method.ToLower().Trim() == "apolloadc")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.evmeriaADC(releaseType));
                                
                            } else if (method.ToLower().Trim() == "apolloguardian")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.evmeriaGuardian(releaseType));
                                
                            } else if (method.ToLower().Trim() == "checka3status")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.checkA3Status());
                                
                            } else if (method.ToLower().Trim() == "rundownloadedpgsqlfiles")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.runDownloadedPGSQLFiles(Config, releaseType, clinSysName, clinSysID, QA, 5432));
                                
                            } else if (method.ToLower().Trim() == "readinlogfile")
                            {
                                // A blank value2 falls back to the application's startup folder.
                                // value3 must be "true" or "false", because Boolean.Parse throws
                                // on anything else.
                                if (string.IsNullOrWhiteSpace(value2)) value2 = System.Windows.Forms.Application.StartupPath;
                                LoggingCol(EvmeriaIMUpdate_Common.Common.ReadInLogFile(value1, value2, Boolean.Parse(value3)));
                                
                            } else if (method.ToLower().Trim() == "updateapolloemisserviceexeconfig")
                            {
                                LoggingCol(EvmeriaIMUpdate_Common.Common.updateEvmeriaEMISServiceExeConfig(Config, releaseType, practiceCode));
                                
                            } else
                            {
                                // An unrecognized method is logged as a failure, which also sets
                                // the overall Result to failed.
                                Logging("runCommandFromXML", "FAILED: Unknown type of '" + method + "'", false, true);
                            }
                        }

                    } catch ( Exception e )
                    {
                            // The failure covers only this entry; the remaining commands still
                            // run.
                            Logging("runCommandFromXML", "There was an error with this xml entry: " + e.Message, false, true);   
                    }
                }

            } catch ( Exception e)
            {
                // Reached only for errors outside a single entry, such as enumerating the document
                // itself, and no further commands run after it.
                Logging("runCommandFromXML", "FAILED: " + e.Message , false, true);
            }

        }

        /// <summary>
        /// Disposes the designer component container, if one was created, before the base form
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a single multiline text box anchored to all four sides so it resizes with the
        /// window. The form starts minimized and out of the taskbar until Load applies the showui
        /// switch, and Load is wired to the update handler here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LETOUpdate));
            textBoxDetails = new TextBox();
            SuspendLayout();
            // 
            // textBoxDetails
            // 
            textBoxDetails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right ;
            textBoxDetails.Location = new Point(12, 12);
            textBoxDetails.Multiline = true;
            textBoxDetails.Name = "textBoxDetails";
            textBoxDetails.ScrollBars = ScrollBars.Vertical;
            textBoxDetails.Size = new Size(1036, 364);
            textBoxDetails.TabIndex = 1;
            // 
            // LETOUpdate
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1060, 388);
            Controls.Add(textBoxDetails);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            Name = "LETOUpdate";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "LETO - Updating Evmeria software. Please wait...";
            WindowState = FormWindowState.Minimized;
            Load += new EventHandler(LETOUpdate_Load);
            ResumeLayout(false);
            PerformLayout();

        }
    }
}
