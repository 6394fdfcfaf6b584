// Stand-in for the downloaded setup programs, built with mcs by stubs/start under each setup's name:
// SQL Server Express 2012 (/INSTANCENAME=X registers and starts the service MSSQL$X through sc) and
// SQLSuite (/DIR=folder puts ApPremSQLSuite.exe there). It prints the arguments it was given.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

class Setup
{
    static int Main(string[] args)
    {
        Console.WriteLine("Setup " + string.Join(" ", args));
        string instance = args.Where(a => a.StartsWith("/INSTANCENAME=")).Select(a => a.Substring(14)).FirstOrDefault();
        string folder = args.Where(a => a.StartsWith("/DIR=")).Select(a => a.Substring(5).Replace('\\', '/')).FirstOrDefault();
        if (instance != null)
        {
            Process.Start("sc", "create MSSQL$" + instance + " binPath= sqlservr.exe").WaitForExit();
            Process.Start("sc", "start MSSQL$" + instance).WaitForExit();
        }
        if (folder != null)
        {
            Directory.CreateDirectory(folder);
            File.Copy(typeof(Setup).Assembly.Location, Path.Combine(folder, "ApPremSQLSuite.exe"), true);
        }
        return 0;
    }
}
