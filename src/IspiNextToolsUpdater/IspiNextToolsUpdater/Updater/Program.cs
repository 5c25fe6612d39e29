/*
 * Keeps a local install of the tools application current and keeps its scheduled tasks in place.
 * Main sets up the shared logger. On a download station, or when shared storage has no version
 * file yet, it compares the server's version text with the shared copy and calls downloadToNAS
 * when they differ. It then reads the installed executable's assembly version and calls
 * downloadAndInstall when nothing is installed or the shared version differs. Both install paths
 * refuse to run while the maintenance process is up, and they kill any running tools process tree
 * first. Last, if the maintenance executable exists, it creates or repairs two scheduled tasks.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Diagnostics;

using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Web.Script.Serialization;
using System.Threading;

using Microsoft.Win32.TaskScheduler;
using System.IO.Compression;
using System.Reflection;
using AppSettings;
using System.Management;

namespace IspiNextToolsUpdater
{
    class Program
    {
        /// <summary>
        /// Shared logger used by every method and set once at the start of Main; only the
        /// name-based killProcessAndChildren checks it for null before writing.
        /// </summary>
        private static logWriter.LogWriter _globalLog;

        /// <summary>
        /// setup of a LogWriter object
        /// </summary>
        /// <param name="fileFormat">format of the logfile name</param>
        /// <param name="MessageFormat">format for LogEntry</param>
        /// <param name="logPath">Path where Log File is written</param>
        /// <param name="GlobalLogLevel">Level of DebugInformation</param>
        /// <returns></returns>
        public static logWriter.LogWriter setupLogWriter(string fileFormat, string MessageFormat, string logPath, Int16 GlobalLogLevel)
        {
            string LogPath;
            logWriter.LogWriter newLogWriter;
            if (String.IsNullOrEmpty(logPath))
            {
                LogPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\..\\Log";
            }
            else
            {
                LogPath = logPath;
            }
            newLogWriter = new logWriter.LogWriter(LogPath, GlobalLogLevel);
            newLogWriter.FileFormat = fileFormat;
            newLogWriter.MessageFormat = MessageFormat;
            newLogWriter.LoggingLevel = GlobalLogLevel;


            return newLogWriter;
        }


        // here starts everything
        static void Main(string[] args)
        {
            // {0:d} and {0:T} are the standard short-date and long-time format specifiers. The
            // empty path selects the default Log folder, and Debug2 is the highest value defined
            // in logLevels.
            _globalLog = setupLogWriter("UpdateLog_{0:d}.log", "{0:T} {1}", "", logWriter.logLevels.Debug2);
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            _globalLog.WriteMessage(logWriter.logLevels.Exception, "INFO:", "", "", "** IspiNextToolsUpdater Version:"+version+" starting **");

            // Any exception from the steps below, including a failed web request, lands in the
            // single catch below and is logged there. It skips all remaining steps, but the
            // finishing message is still written.
            try
            {
                // The result is discarded, so this call only logs how many tools processes are
                // running.
                checkForRunningProcess("IspiNextTools");


                string currenteDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string installedVersion = null;
                // GetParent on a path ending in a backslash returns that folder itself, so Parent
                // is the folder that holds the updater folder. With base directory
                // C:\Apps\Updater\ the value is C:\Apps, and the install lives in
                // C:\Apps\IspiNextTools.
                DirectoryInfo tmpDirectoryInfo = Directory.GetParent(currenteDirectory.EndsWith(@"\") ? currenteDirectory : currenteDirectory + @"\");
                string curentDrive = tmpDirectoryInfo.Parent.FullName;


                // The methods below load these settings again themselves rather than sharing this
                // instance.
                IspiNextToolSettings NextToolSettings = AppSettings<IspiNextToolSettings>.Load();
                // && binds tighter than ||. The branch therefore runs when the machine is a
                // download station, or when a shared storage path is set but its Software folder
                // has no currentVersion.txt yet.
                if (NextToolSettings.isDownloadStation == true || !File.Exists(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.txt") && !String.IsNullOrEmpty(NextToolSettings.sharedStoreagePath))  // Download Station downloads ISPI-Next-Tools from server and updates the NAS if neccesary.
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   This Machine is DownloadStation or no Local Copy of the Software exists at all");
                    // getVersionInformation(true) reads the file on shared storage and false
                    // fetches the server copy, so remoteVersion holds the shared text and
                    // localVersion holds the server text. Any difference triggers a refresh,
                    // including a missing shared file, which is read as an empty string.
                    string remoteVersion = getVersionInformation(true);
                    string localVersion = getVersionInformation(false);

                    if (remoteVersion != localVersion)
                        downloadToNAS();
                }



                // Creates the install folder when it is missing. An empty folder still counts as
                // nothing installed below, because only the executable is checked.
                if (!Directory.Exists(curentDrive+ "\\IspiNextTools"))
                {
                    Directory.CreateDirectory(curentDrive + "\\IspiNextTools");
                }

                if (File.Exists(curentDrive + "\\IspiNextTools\\IspiNextTools.exe"))
                {
                    installedVersion = AssemblyName.GetAssemblyName(curentDrive + "\\IspiNextTools\\IspiNextTools.exe").Version.ToString();
                    _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   Found Installed Version: " + installedVersion);
                }


                // Reads the shared-storage copy again, which downloadToNAS may have just
                // refreshed; it is an empty string when the file is missing.
                string localAvailableVersion = getVersionInformation(true);
                _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   Locally Available Version on NAS: " + localAvailableVersion);

                // With nothing installed the install always runs. Otherwise it runs only when the
                // shared text is non-empty and not exactly equal to the installed version, so a
                // missing shared file never replaces an existing install.
                if (installedVersion == null)
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   No Version installed! ");
                    downloadAndInstall();
                }
                else if (localAvailableVersion != installedVersion && localAvailableVersion != "")
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   Installed Version differs from installed Version");
                    downloadAndInstall();
                }


                // Scheduled tasks are created or repaired only once the maintenance executable
                // exists in the install folder.
                if (File.Exists(curentDrive + "\\IspiNextTools\\IspiNextToolsMaintenanceTask.exe"))
                {
                    checkAddTaskMaintenance();
                    checkAddTaskUpdate();
                }

            }
            catch (Exception Ex)
            {
                _globalLog.WriteMessage(logWriter.logLevels.Exception, "Exception:", "", "", String.Format("Global Exception: {0}", Ex));
            }

            _globalLog.WriteMessage(logWriter.logLevels.Exception, "INFO:", "", "", "** IspiNextToolsUpdater Version:" + version + " finishing **");
        }
        


        /// <summary>
        /// Returns the version text from one of two places: the update server when local is false,
        /// or currentVersion.txt in the Software folder on shared storage when local is true. The
        /// server branch throws on a network or HTTP error. The file branch returns an empty string
        /// when the file is missing, which callers treat as no version. The text is returned as
        /// read, without trimming.
        /// </summary>
        static string getVersionInformation(bool local)
        {
            string DownloadUrl = "http://updates.example/downloads/ispiNextTools/";
            string remoteFilename = "currentVersion.txt";

            string FullDownloadUrl =null;
            string InformationContent = null;

            if (!local)
            {
                FullDownloadUrl = DownloadUrl + remoteFilename;


                // GetResponse throws a WebException for HTTP error statuses, and that exception
                // propagates up to the catch in Main.
                WebRequest request = WebRequest.Create(FullDownloadUrl);
                // Get the response.
                using (WebResponse response = request.GetResponse())
                {
                    Stream dataStream = response.GetResponseStream();
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader = new StreamReader(dataStream);
                    // Read the content.
                    InformationContent = reader.ReadToEnd();
                }
            }
            else
            {
                // An empty sharedStoreagePath makes this path start with a backslash, so the check
                // then runs against the root of the current drive.
                IspiNextToolSettings NextToolSettings = AppSettings<IspiNextToolSettings>.Load();
                if (File.Exists(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.txt"))
                {
                    InformationContent = File.ReadAllText(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.txt");
                }
                else
                {
                    InformationContent = "";
                }
            }
            return InformationContent;

        }

        /// <summary>
        /// Fetches one file by name from the update server's download folder and writes it to
        /// TargetPath, overwriting any existing file. Errors propagate to the caller.
        /// </summary>
        static void download(string fileName, string TargetPath)
        {
            string DownloadUrl = "http://updates.example/downloads/ispiNextTools/";
            string FullDownloadUrl = null;

            using (WebClient client = new WebClient())
            {
                FullDownloadUrl = DownloadUrl + fileName;

                client.DownloadFile(FullDownloadUrl, TargetPath);

            }

        }

        /// <summary>
        /// Refreshes shared storage from the server, then reinstalls locally. The zip is downloaded
        /// into a download folder beside the executable and copied over any older shared zip. The
        /// version text is written last, so shared storage shows the new version only after its zip
        /// is in place. Unless the maintenance process is running, a running tools process tree is
        /// killed and the install folder is deleted and extracted again from the downloaded zip.
        /// </summary>
        static void downloadToNAS()
        {
            string currenteDirectory = AppDomain.CurrentDomain.BaseDirectory;
            IspiNextToolSettings NextToolSettings = AppSettings<IspiNextToolSettings>.Load();
            // Appending download directly relies on the base directory ending in a backslash,
            // which the derivation in Main also allows for.
            if (!Directory.Exists(currenteDirectory + "download"))
            {
                Directory.CreateDirectory(currenteDirectory + "download");
            }

            download("currentVersion.zip", currenteDirectory + "download\\currentVersion.zip");

            if (!Directory.Exists(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software"))
            {
                Directory.CreateDirectory(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software");
            }


            File.Copy(currenteDirectory + "download\\currentVersion.zip", NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.zip", true);

            download("currentVersion.txt", NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.txt");

            // Storage is refreshed even when the maintenance process is running; only the local
            // reinstall is skipped.
            if (!checkForRunningProcess("IspiNextToolsMaintenanceTask")) //Nicht updaten wenn maintenance Task läuft
            {
                _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "    Check for Running Proceess");
                if (checkForRunningProcess("IspiNextTools"))
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Warning, "WARNING:", "", "", "    ISPI Next Tools are currrently running. Wil be closed");

                    killProcessAndChildren("IspiNextTools");
                    // Waits five seconds after the kill before touching files, on top of the wait
                    // for exit inside killProcessAndChildren.
                    Thread.Sleep(5000);
                }

                // The old install folder is removed first because ExtractToDirectory throws when a
                // file it would write already exists. ..\IspiNextTools\ resolves to the same
                // folder that Main checks.
                if (Directory.Exists(currenteDirectory + "..\\IspiNextTools\\"))
                {
                    Directory.Delete(currenteDirectory + "..\\IspiNextTools\\", true);
                }
                ZipFile.ExtractToDirectory(currenteDirectory + "download\\currentVersion.zip", currenteDirectory + "..\\IspiNextTools\\");
            }
            else
            {
                _globalLog.WriteMessage(logWriter.logLevels.Warning, "WARNING:", "", "", "    Maintenance Task is currrently running. Cannot Update");
            }
        }

        /// <summary>
        /// Installs the tools into the install folder beside the updater folder. With no shared
        /// storage path the zip comes straight from the server. Otherwise the zip on shared storage
        /// is copied into the local download folder; if that zip is missing, nothing is installed
        /// and nothing is logged. The whole install is skipped while the maintenance process runs.
        /// </summary>
        static void downloadAndInstall()
        {
            string currenteDirectory = AppDomain.CurrentDomain.BaseDirectory;

            IspiNextToolSettings NextToolSettings = AppSettings<IspiNextToolSettings>.Load();
            if (!Directory.Exists(currenteDirectory + "download"))
            {
                Directory.CreateDirectory(currenteDirectory + "download");
            }
            if (!checkForRunningProcess("IspiNextToolsMaintenanceTask")) //Nicht updaten wenn maintenance Task läuft
            {

                _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "    Check for Running Proceess");
                if (checkForRunningProcess("IspiNextTools"))
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Warning, "WARNING:", "", "", "    ISPI Next Tools are currrently running. Wil be closed");

                    // No extra delay follows the kill here; the folder is deleted right after
                    // killProcessAndChildren returns.
                    killProcessAndChildren("IspiNextTools");
                }




               
                if (String.IsNullOrEmpty(NextToolSettings.sharedStoreagePath))
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   No Local Settings -> Download From Melvafen ");
                    // The download overwrites any zip left in the download folder by an earlier
                    // run.
                    download("currentVersion.zip", currenteDirectory + "download\\currentVersion.zip");

                    if (Directory.Exists(currenteDirectory + "..\\IspiNextTools\\"))
                    {
                        Directory.Delete(currenteDirectory + "..\\IspiNextTools\\", true);
                    }
                    ZipFile.ExtractToDirectory(currenteDirectory + "download\\currentVersion.zip", currenteDirectory + "..\\IspiNextTools\\");
                }
                else
                {
                    _globalLog.WriteMessage(logWriter.logLevels.Information2, "INFO:", "", "", "   Local Settings -> Download From NAS ");
                    if (File.Exists(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.zip"))
                    {
                        // The shared zip is copied to local disk, overwriting any earlier copy, so
                        // extraction reads the local file.
                        File.Copy(NextToolSettings.sharedStoreagePath + "\\Melvafen\\Software\\currentVersion.zip", currenteDirectory + "download\\currentVersion.zip", true);
                        if (Directory.Exists(currenteDirectory + "..\\IspiNextTools\\"))
                        {
                            Directory.Delete(currenteDirectory + "..\\IspiNextTools\\", true);
                        }
                        ZipFile.ExtractToDirectory(currenteDirectory + "download\\currentVersion.zip", currenteDirectory + "..\\IspiNextTools\\");
                    }
                }
            }
            else
            {
                _globalLog.WriteMessage(logWriter.logLevels.Warning, "WARNING:", "", "", "    Maintenance Task is currrently running. Cannot Update");
            }
        }


        /// <summary>
        /// Returns true when at least one process has the given name. GetProcessesByName takes the
        /// name without the .exe extension.
        /// </summary>
        static bool checkForRunningProcess(String procName)
        {
            bool running = false;
            _globalLog.WriteMessage(logWriter.logLevels.Debug, "INFO:", "", "", "    Check for Running Proceess: " + procName );

            Process[] processes = Process.GetProcessesByName(procName);
            _globalLog.WriteMessage(logWriter.logLevels.Debug, "INFO:", "", "", "    Found " + processes.Length +" Processes");
            if (processes.Length != 0)
            {
                running = true;
            }

            return running;
        }

        /// <summary>
        /// Creates the maintenance scheduled task, or brings an existing one to the wanted shape:
        /// one daily trigger repeating every 10 minutes for 24 hours with a random delay of up to 3
        /// minutes, one exec action that runs the maintenance executable from the install folder,
        /// and the highest run level. needsSave records each difference, and the definition is
        /// registered only when something changed, so later runs leave a matching task alone.
        /// </summary>
        static void checkAddTaskMaintenance()
        {
            TaskService ts = new TaskService();
            Boolean needsSave = false;
            // Passing true also searches subfolders, but the task is always registered under this
            // name in the root folder.
            Task melvafenMaintenanceTask = ts.FindTask("Melvafen ISPI Next Tools Maintenance Task", true);
            TaskDefinition td;
            if (melvafenMaintenanceTask != null)
            {
                td = melvafenMaintenanceTask.Definition;
               
                // More than one trigger is cleared entirely, so the code below starts with at most
                // one trigger.
                if (td.Triggers.Count > 1)
                {
                    for (int i = td.Triggers.Count - 1; i > -1; i--)
                    {
                        td.Triggers.RemoveAt(i);
                    }
                    needsSave = true;
                }
            }
            else
            {
                td = ts.NewTask();
            }


            td.RegistrationInfo.Author = "Melvafen";
            td.RegistrationInfo.Description = "Launches the Melvafen ISPI next Tools maintenance Task";

            DailyTrigger dt = null;
            // With no trigger, a new daily trigger is built. A non-daily first trigger is removed
            // and replaced. An existing daily trigger is edited in place. In the first two cases
            // Triggers ends up empty, which makes the check further down add the new trigger.
            if (td.Triggers.Count == 0)
            {
                dt = new DailyTrigger();
                dt.DaysInterval = 1;
                dt.StartBoundary = System.DateTime.Today;
            }
            else if (td.Triggers[0].TriggerType != TaskTriggerType.Daily)
            {
                td.Triggers.Remove(td.Triggers[0]);
                dt = new DailyTrigger();
                dt.DaysInterval = 1;
                dt.StartBoundary = System.DateTime.Today;
            }
            else
            {
                dt = (DailyTrigger)td.Triggers[0];
            }

            // A 24-hour duration with a 10-minute interval fires the task every 10 minutes around
            // the clock, 144 times a day. The branches above never set needsSave, so a brand-new
            // task is saved only if one of these checks or a later one finds a differing value.
            if (dt.Repetition.Duration != TimeSpan.FromHours(24))
            {
                dt.Repetition.Duration = TimeSpan.FromHours(24);
                needsSave = true;
            }

            if (dt.Repetition.Interval != TimeSpan.FromMinutes(10))
            {
                dt.Repetition.Interval = TimeSpan.FromMinutes(10);
                needsSave = true;
            }
            if (dt.RandomDelay != TimeSpan.FromMinutes(3))
            {
                dt.RandomDelay = TimeSpan.FromMinutes(3);
                needsSave = true;
            }

            if (td.Triggers.Count == 0)
            {
                td.Triggers.Add(dt);
            }



            // If setting V2_1 throws, needsSave is left unchanged and the task keeps its current
            // compatibility.
            if (td.Settings.Compatibility != TaskCompatibility.V2_1)
            {
                try
                {
                    td.Settings.Compatibility = TaskCompatibility.V2_1;
                    needsSave = true;
                }
                catch
                {
                    //Some OS versions don't support this level of compatibility
                }
            }

            // The folders are derived as in Main. The trailing backslash is kept so that the
            // stored working directory compares equal on later runs.
            String currenteDirectory = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo tmpDirectoryInfo = Directory.GetParent(currenteDirectory.EndsWith(@"\") ? currenteDirectory : currenteDirectory + @"\");
            string curentDrive = tmpDirectoryInfo.Parent.FullName;
            string taskPath = curentDrive + "\\IspiNextTools\\";
            string exePath = taskPath + "IspiNextToolsMaintenanceTask.exe";
            

            // Anything other than exactly one action is cleared and replaced by a single exec
            // action. A single exec action is corrected in place, and a single non-exec action is
            // swapped for a new exec action.
            if (td.Actions.Count != 1)
            {
                for (int i = td.Actions.Count - 1; i > -1; i--)
                {
                    td.Actions.RemoveAt(i);
                }
                needsSave = true;

                td.Actions.Add(new ExecAction(exePath, null, taskPath));

            }
            else
            {
                if (td.Actions[0].ActionType == TaskActionType.Execute)
                {
                    ExecAction execAction = (ExecAction)td.Actions[0];
                    if (execAction.Path != exePath)
                    {
                        execAction.Path = exePath;
                        needsSave = true;
                    }
                    if (execAction.WorkingDirectory != taskPath)
                    {
                        execAction.WorkingDirectory = taskPath;
                        needsSave = true;
                    }
                }
                else
                {
                    td.Actions.Remove(td.Actions[0]);
                    td.Actions.Add(new ExecAction(exePath, null, taskPath));
                    needsSave = true;
                }
            }

            if (td.Principal.RunLevel != TaskRunLevel.Highest)
            {
                td.Principal.RunLevel = TaskRunLevel.Highest;
                needsSave = true;
            }

            // Registers under the SYSTEM service account with no password. It creates the task, or
            // overwrites the existing definition with that name in the root folder.
            if (needsSave)
            {
                ts.RootFolder.RegisterTaskDefinition("Melvafen ISPI Next Tools Maintenance Task", td, TaskCreation.CreateOrUpdate, "SYSTEM", null,
                    TaskLogonType.ServiceAccount);
            }
        }

        /// <summary>
        /// Follows the same steps as checkAddTaskMaintenance for the software updater task. The
        /// differences are that the trigger repeats every 30 minutes, 48 times a day, and that the
        /// action starts IspiNextToolsUpdater.exe.
        /// </summary>
        static void checkAddTaskUpdate()
        {
            TaskService ts = new TaskService();
            Boolean needsSave = false;
            Task melvafenUpdateTask = ts.FindTask("Melvafen ISPI Next Tools Software Updater", true);
            TaskDefinition td;
            if (melvafenUpdateTask != null)
            {
                td = melvafenUpdateTask.Definition;

                if (td.Triggers.Count > 1)
                {
                    for (int i = td.Triggers.Count - 1; i > -1; i--)
                    {
                        td.Triggers.RemoveAt(i);
                    }
                    needsSave = true;
                }
            }
            else
            {
                td = ts.NewTask();
            }


            td.RegistrationInfo.Author = "Melvafen";
            td.RegistrationInfo.Description = "Checks for and downloads new Software Versions";

            DailyTrigger dt = null;
            if (td.Triggers.Count == 0)
            {
                dt = new DailyTrigger();
                dt.DaysInterval = 1;
                dt.StartBoundary = System.DateTime.Today;
            }
            else if (td.Triggers[0].TriggerType != TaskTriggerType.Daily)
            {
                td.Triggers.Remove(td.Triggers[0]);
                dt = new DailyTrigger();
                dt.DaysInterval = 1;
                dt.StartBoundary = System.DateTime.Today;
            }
            else
            {
                dt = (DailyTrigger)td.Triggers[0];
            }

            if (dt.Repetition.Duration != TimeSpan.FromHours(24))
            {
                dt.Repetition.Duration = TimeSpan.FromHours(24);
                needsSave = true;
            }

            // Thirty minutes here against ten for the maintenance task; the other trigger values
            // match that method.
            if (dt.Repetition.Interval != TimeSpan.FromMinutes(30))
            {
                dt.Repetition.Interval = TimeSpan.FromMinutes(30);
                needsSave = true;
            }
            if (dt.RandomDelay != TimeSpan.FromMinutes(3))
            {
                dt.RandomDelay = TimeSpan.FromMinutes(3);
                needsSave = true;
            }

            if (td.Triggers.Count == 0)
            {
                td.Triggers.Add(dt);
            }



            if (td.Settings.Compatibility != TaskCompatibility.V2_1)
            {
                try
                {
                    td.Settings.Compatibility = TaskCompatibility.V2_1;
                    needsSave = true;
                }
                catch
                {
                    //Some OS versions don't support this level of compatibility
                }
            }

            String currenteDirectory = AppDomain.CurrentDomain.BaseDirectory;
            DirectoryInfo tmpDirectoryInfo = Directory.GetParent(currenteDirectory.EndsWith(@"\") ? currenteDirectory : currenteDirectory + @"\");
            string curentDrive = tmpDirectoryInfo.Parent.FullName;
            // The folder named IspiNextToolsUpdater beside the install folder is the action's
            // working directory and holds the executable the task starts.
            string taskPath = curentDrive + "\\IspiNextToolsUpdater\\";
            string exePath = taskPath + "IspiNextToolsUpdater.exe";


            if (td.Actions.Count != 1)
            {
                for (int i = td.Actions.Count - 1; i > -1; i--)
                {
                    td.Actions.RemoveAt(i);
                }
                needsSave = true;

                td.Actions.Add(new ExecAction(exePath, null, taskPath));
            }
            else
            {
                if (td.Actions[0].ActionType == TaskActionType.Execute)
                {
                    ExecAction execAction = (ExecAction)td.Actions[0];
                    if (execAction.Path != exePath)
                    {
                        execAction.Path = exePath;
                        needsSave = true;
                    }
                    if (execAction.WorkingDirectory != taskPath)
                    {
                        execAction.WorkingDirectory = taskPath;
                        needsSave = true;
                    }
                }
                else
                {
                    td.Actions.Remove(td.Actions[0]);
                    td.Actions.Add(new ExecAction(exePath, null, taskPath));
                    needsSave = true;
                }
            }

            if (td.Principal.RunLevel != TaskRunLevel.Highest)
            {
                td.Principal.RunLevel = TaskRunLevel.Highest;
                needsSave = true;
            }

            if (needsSave)
            {
                ts.RootFolder.RegisterTaskDefinition("Melvafen ISPI Next Tools Software Updater", td, TaskCreation.CreateOrUpdate, "SYSTEM", null,
                    TaskLogonType.ServiceAccount);
            }
        }

       

        /// <summary>
        /// Kills every process with the given name together with its descendants. The null checks
        /// let it run before the shared logger is set.
        /// </summary>
        private static void killProcessAndChildren(String procName)
        {
            if (_globalLog != null)
            {
                _globalLog.WriteMessage(logWriter.logLevels.Debug, "DEBUG:", "", "", "++ Entering Function KillProcessAndChildren");
            }
            Process[] processes = Process.GetProcessesByName(procName);
            if (_globalLog != null)
            {
                _globalLog.WriteMessage(logWriter.logLevels.Information, "INFO:", "", "", "Software " + procName+ " Running. Number of Instances: " + processes.Length);
            }

            foreach (Process shutdownProcess in processes)
            {
                // Each instance is passed by id to the overload below, which handles the whole
                // tree under it.
                killProcessAndChildren(shutdownProcess.Id);
            }

            if (_globalLog != null)
                _globalLog.WriteMessage(logWriter.logLevels.Debug, "DEBUG:", "", "", "++ Leaving  Function KillProcessAndChildren");
        }

        /// <summary>
        /// Kills a process tree depth-first. Children are found through a WMI query on
        /// Win32_Process by ParentProcessID, and each child's subtree is killed before the process
        /// itself. For a chain 100 → 200 → 300, process 300 dies first, then 200, then 100.
        /// </summary>
        private static void killProcessAndChildren(int pid)
        {

            ManagementObjectSearcher processSearcher = new ManagementObjectSearcher
              ("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection processCollection = processSearcher.Get();

            foreach (ManagementObject mo in processCollection)
            {
                killProcessAndChildren(Convert.ToInt32(mo["ProcessID"])); //kill child processes(also kills childrens of childrens etc.)
            }


            // GetProcessById throws ArgumentException when no process has this id, for example
            // when it exited after the WMI query, and that case is ignored. Any other exception
            // from Kill or WaitForExit propagates to the caller.
            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
                proc.WaitForExit(); // Kill only starts ending the process; its files stay locked until it has exited
            }
            catch (ArgumentException)
            { /* process already exited */ }
        }


    }
}
