using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

// every run of the updater sees every process named IspiNextTools or IspiNextToolsMaintenanceTask
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IspiNextToolsUpdater.Tests
{
    /// <summary>
    /// Lays out a temporary root, copies the built program into root/IspiNextToolsUpdater and runs it as its users do:
    /// mono with MONO_IOMAP=all and http_proxy at the UpdateServer stand-in
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private static readonly string BuildDirectory = Path.GetDirectoryName(new Uri(typeof(UpdaterTests).Assembly.CodeBase).LocalPath) + Path.DirectorySeparatorChar;
        // two real assemblies of different versions stand in for IspiNextTools.exe
        private static readonly string OldTools = typeof(UpdaterTests).Assembly.Location;
        private static readonly string NewTools = typeof(Assert).Assembly.Location;

        private readonly string _root = Path.Combine(Path.GetTempPath(), "IspiNextToolsUpdaterTest_" + Guid.NewGuid().ToString("N"));
        private readonly string _server;
        private readonly string _nas;
        private readonly string _installed;
        private readonly List<Process> _processes = new List<Process>();

        public UpdaterTests()
        {
            string programDirectory = Path.Combine(_root, "IspiNextToolsUpdater");
            Directory.CreateDirectory(programDirectory);
            foreach (string file in new string[] { "IspiNextToolsUpdater.exe", "logWriter.dll", "Microsoft.Win32.TaskScheduler.dll", "System.Management.dll" })
            {
                if (File.Exists(BuildDirectory + file))
                {
                    File.Copy(BuildDirectory + file, Path.Combine(programDirectory, file));
                }
            }
            _server = Directory.CreateDirectory(Path.Combine(_root, "server")).FullName;
            _nas = Directory.CreateDirectory(Path.Combine(_root, "nas")).FullName;
            _installed = Path.Combine(_root, "IspiNextTools", "IspiNextTools.exe");
        }

        public void Dispose()
        {
            foreach (Process process in _processes)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            Directory.Delete(_root, true);
        }

        [Fact]
        public void LogLeavesOutMessagesAboveItsLevel()
        {
            string logPath = Path.Combine(_root, "Log");
            logWriter.LogWriter log = new logWriter.LogWriter(logPath, logWriter.logLevels.Warning);
            log.FileFormat = "UpdateLog_{0:d}.log";
            log.MessageFormat = "{0:T} {1}";

            log.WriteMessage(logWriter.logLevels.Warning, "WARNING:", "", "Main", "written");
            log.WriteMessage(logWriter.logLevels.Debug, "DEBUG:", "", "", "left out");

            string text = File.ReadAllText(Directory.GetFiles(logPath).Single());
            Assert.Contains(" WARNING: Main written", text);
            Assert.DoesNotContain("left out", text);
        }

        [Fact]
        public void WithoutSettings_InstallsTheServersZip()
        {
            Publish(_server, NewTools);

            Run(StartServer());

            Assert.Equal(Version(NewTools), Version(_installed));
        }

        [Fact]
        public void InstallsFromNasOnlyWhenVersionDiffers()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_installed));
            File.Copy(OldTools, _installed);
            Publish(Path.Combine(_nas, "Melvafen", "Software"), NewTools);
            WriteSettings(false, _nas);

            Run(FreePort());
            Assert.Equal(Version(NewTools), Version(_installed));

            string marker = Path.Combine(_root, "IspiNextTools", "marker");
            File.WriteAllText(marker, "");
            string log = Run(FreePort());
            Assert.True(File.Exists(marker));
            Assert.DoesNotContain("Global Exception", log);
        }

        [Fact]
        public void DownloadStationFillsEmptyNasAndInstalls()
        {
            Publish(_server, NewTools);
            WriteSettings(true, _nas);

            Run(StartServer());

            string nasSoftware = Path.Combine(_nas, "Melvafen", "Software");
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server, "currentVersion.zip")), File.ReadAllBytes(Path.Combine(nasSoftware, "currentVersion.zip")));
            Assert.Equal(Version(NewTools), File.ReadAllText(Path.Combine(nasSoftware, "currentVersion.txt")));
            Assert.Equal(Version(NewTools), Version(_installed));
        }

        [Fact]
        public void WhileMaintenanceTaskRunsNothingIsReplaced()
        {
            Publish(_server, NewTools);
            StartAs("IspiNextToolsMaintenanceTask", "/bin/sleep", "120");

            string log = Run(StartServer());

            Assert.Contains("WARNING:     Maintenance Task is currrently running. Cannot Update", log);
            Assert.False(File.Exists(_installed));
        }

        [Fact]
        public void RunningIspiNextToolsIsClosedWithItsChildren()
        {
            Publish(_server, NewTools);
            Process tools = StartAs("IspiNextTools", "/bin/bash", "-c \"sleep 120 & echo $!; wait\"");
            int child = int.Parse(tools.StandardOutput.ReadLine());

            Run(StartServer());

            Assert.Equal(Version(NewTools), Version(_installed));
            Assert.True(tools.WaitForExit(10000));
            string childStat = "/proc/" + child + "/stat";
            Assert.True(!File.Exists(childStat) || File.ReadAllText(childStat).Contains(") Z "), "child process still runs");
        }

        [Fact]
        public void RegistersBothTasksOnceAndCorrectsThem()
        {
            Publish(_server, NewTools, "IspiNextToolsMaintenanceTask.exe");
            int port = StartServer();
            string tasks = Path.Combine(_root, "IspiNextToolsUpdater", "Tasks");
            string maintenance = Path.Combine(tasks, "Melvafen ISPI Next Tools Maintenance Task.xml");
            string updater = Path.Combine(tasks, "Melvafen ISPI Next Tools Software Updater.xml");

            Run(port);
            AssertTask(maintenance, "PT10M", _root + "\\IspiNextTools\\", "IspiNextToolsMaintenanceTask.exe");
            AssertTask(updater, "PT30M", _root + "\\IspiNextToolsUpdater\\", "IspiNextToolsUpdater.exe");

            // a task that holds these values is not registered again; one that doesn't is corrected
            DateTime unchanged = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(maintenance, unchanged);
            File.WriteAllText(updater, File.ReadAllText(updater).Replace("PT30M", "PT5M"));
            Run(port);
            Assert.Equal(unchanged, File.GetLastWriteTimeUtc(maintenance));
            AssertTask(updater, "PT30M", _root + "\\IspiNextToolsUpdater\\", "IspiNextToolsUpdater.exe");
        }

        [Fact]
        public void UnreachableServerIsLoggedAndTheRunFinishes()
        {
            string log = Run(FreePort());

            Assert.Contains("Exception: Global Exception: System.Net.WebException", log);
        }

        /// <summary>
        /// runs the updater once; every run logs its start and finish
        /// </summary>
        private string Run(int proxyPort)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "IspiNextToolsUpdater.exe");
            start.WorkingDirectory = Path.Combine(_root, "IspiNextToolsUpdater");
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + proxyPort;
            using (Process updater = Process.Start(start))
            {
                Assert.True(updater.WaitForExit(60000));
                Assert.Equal(0, updater.ExitCode);
            }

            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(_root, "Log"), "UpdateLog_*.log").Single());
            Assert.Contains("INFO: ** IspiNextToolsUpdater Version:1.0.0.0 starting **", log);
            Assert.EndsWith("INFO: ** IspiNextToolsUpdater Version:1.0.0.0 finishing **" + Environment.NewLine, log);
            return log;
        }

        private int StartServer()
        {
            int port = FreePort();
            Process server = StartAs(null, "mono", "\"" + BuildDirectory + "UpdateServer.exe\" \"" + _server + "\" " + port);
            Assert.StartsWith("Update server serving", server.StandardOutput.ReadLine());
            return port;
        }

        /// <summary>
        /// starts program, as a copy of it named name where a name is given
        /// </summary>
        private Process StartAs(string name, string program, string arguments)
        {
            if (name != null)
            {
                Directory.CreateDirectory(Path.Combine(_root, "bin"));
                File.Copy(program, Path.Combine(_root, "bin", name));
                program = Path.Combine(_root, "bin", name);
            }
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process process = Process.Start(start);
            _processes.Add(process);
            return process;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// writes currentVersion.zip, holding tools as IspiNextTools.exe and the empty extraFiles, and currentVersion.txt
        /// </summary>
        private static void Publish(string folder, string tools, params string[] extraFiles)
        {
            Directory.CreateDirectory(folder);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "currentVersion.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(tools, "IspiNextTools.exe");
                foreach (string extraFile in extraFiles)
                {
                    zip.CreateEntry(extraFile);
                }
            }
            File.WriteAllText(Path.Combine(folder, "currentVersion.txt"), Version(tools));
        }

        private void WriteSettings(bool isDownloadStation, string sharedStoreagePath)
        {
            File.WriteAllText(Path.Combine(_root, "IspiNextToolsUpdater", "settings.json"),
                "{\"isDownloadStation\": " + isDownloadStation.ToString().ToLower() + ", \"sharedStoreagePath\": \"" + sharedStoreagePath + "\"}");
        }

        private static void AssertTask(string file, string interval, string folder, string program)
        {
            XElement task = XElement.Load(file);
            XElement trigger = task.Elements("DailyTrigger").Single();
            XElement action = task.Elements("ExecAction").Single();
            Assert.Equal(new string[] { "SYSTEM", "ServiceAccount", "Highest", "V2_1", "1", interval, "P1D", "PT3M", folder + program, folder },
                new string[] { (string)task.Attribute("UserId"), (string)task.Attribute("LogonType"), (string)task.Attribute("RunLevel"), (string)task.Attribute("Compatibility"),
                    (string)trigger.Attribute("DaysInterval"), (string)trigger.Attribute("Interval"), (string)trigger.Attribute("Duration"), (string)trigger.Attribute("RandomDelay"),
                    (string)action.Attribute("Path"), (string)action.Attribute("WorkingDirectory") });
            Assert.Equal(DateTime.Today, (DateTime)trigger.Attribute("StartBoundary"));
        }

        private static string Version(string assembly)
        {
            return AssemblyName.GetAssemblyName(assembly).Version.ToString();
        }
    }
}
