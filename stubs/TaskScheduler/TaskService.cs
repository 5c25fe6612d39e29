// Stand-in for the TaskScheduler package (Windows' Task Scheduler) on machines without Windows: only the members
// IspiNextToolsUpdater calls. Each registered task is kept as an XML file in a Tasks folder beside this assembly,
// with its definition and the user and logon type it was registered with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskTriggerType { Daily }
    public enum TaskActionType { Execute }
    public enum TaskCompatibility { V2, V2_1 }
    public enum TaskRunLevel { LUA, Highest }
    public enum TaskCreation { CreateOrUpdate }
    public enum TaskLogonType { ServiceAccount }

    public class TaskService
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public Task FindTask(string name, bool searchAllFolders)
        {
            return File.Exists(TaskFolder.FileName(name)) ? new Task(name) : null;
        }
    }

    public class TaskFolder
    {
        internal static string FileName(string path)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(TaskFolder).Assembly.Location), "Tasks", path + ".xml");
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            XElement task = new XElement("Task");
            task.SetAttributeValue("UserId", userId);
            task.SetAttributeValue("LogonType", logonType);
            task.SetAttributeValue("Author", definition.RegistrationInfo.Author);
            task.SetAttributeValue("Description", definition.RegistrationInfo.Description);
            task.SetAttributeValue("Compatibility", definition.Settings.Compatibility);
            task.SetAttributeValue("RunLevel", definition.Principal.RunLevel);
            foreach (DailyTrigger trigger in definition.Triggers)
            {
                task.Add(new XElement("DailyTrigger", new XAttribute("StartBoundary", trigger.StartBoundary), new XAttribute("DaysInterval", trigger.DaysInterval),
                    new XAttribute("RandomDelay", trigger.RandomDelay), new XAttribute("Interval", trigger.Repetition.Interval), new XAttribute("Duration", trigger.Repetition.Duration)));
            }
            foreach (ExecAction action in definition.Actions)
            {
                XElement exec = new XElement("ExecAction");
                exec.SetAttributeValue("Path", action.Path);
                exec.SetAttributeValue("Arguments", action.Arguments);
                exec.SetAttributeValue("WorkingDirectory", action.WorkingDirectory);
                task.Add(exec);
            }
            string fileName = FileName(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            task.Save(fileName);
            return new Task(path);
        }
    }

    public class Task
    {
        private readonly string _name;

        internal Task(string name)
        {
            _name = name;
        }

        // a fresh copy each time: a change lasts only when it is registered
        public TaskDefinition Definition
        {
            get
            {
                XElement task = XElement.Load(TaskFolder.FileName(_name));
                TaskDefinition definition = new TaskDefinition();
                definition.RegistrationInfo.Author = (string)task.Attribute("Author");
                definition.RegistrationInfo.Description = (string)task.Attribute("Description");
                definition.Settings.Compatibility = (TaskCompatibility)Enum.Parse(typeof(TaskCompatibility), (string)task.Attribute("Compatibility"));
                definition.Principal.RunLevel = (TaskRunLevel)Enum.Parse(typeof(TaskRunLevel), (string)task.Attribute("RunLevel"));
                foreach (XElement element in task.Elements("DailyTrigger"))
                {
                    DailyTrigger trigger = new DailyTrigger();
                    trigger.StartBoundary = (DateTime)element.Attribute("StartBoundary");
                    trigger.DaysInterval = (short)(int)element.Attribute("DaysInterval");
                    trigger.RandomDelay = (TimeSpan)element.Attribute("RandomDelay");
                    trigger.Repetition.Interval = (TimeSpan)element.Attribute("Interval");
                    trigger.Repetition.Duration = (TimeSpan)element.Attribute("Duration");
                    definition.Triggers.Add(trigger);
                }
                foreach (XElement element in task.Elements("ExecAction"))
                {
                    definition.Actions.Add(new ExecAction((string)element.Attribute("Path"), (string)element.Attribute("Arguments"), (string)element.Attribute("WorkingDirectory")));
                }
                return definition;
            }
        }
    }

    public class TaskDefinition
    {
        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
    }

    public class TaskRegistrationInfo
    {
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public TaskCompatibility Compatibility { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class DailyTrigger
    {
        public TaskTriggerType TriggerType { get { return TaskTriggerType.Daily; } }
        public RepetitionPattern Repetition { get; } = new RepetitionPattern();
        public DateTime StartBoundary { get; set; }
        public short DaysInterval { get; set; }
        public TimeSpan RandomDelay { get; set; }
    }

    public class RepetitionPattern
    {
        public TimeSpan Duration { get; set; }
        public TimeSpan Interval { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public TaskActionType ActionType { get { return TaskActionType.Execute; } }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
