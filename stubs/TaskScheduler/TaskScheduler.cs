// Stand-in for the Task Scheduler interop (TaskScheduler): the members the launcher calls. Folders
// and registered tasks are kept on disk, a folder a task folder and a "<name>.task" text file a
// task, under TASKSCHEDULER_ROOT (by default "TaskScheduler" in the temp folder), so that separate
// runs see each other's tasks. Run starts the exec action's program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TaskScheduler
{
    public enum TaskRunLevel
    {
        LUA = 0,
        Highest = 1
    }

    public enum TaskActionType
    {
        Execute = 0
    }

    public enum TaskTriggerType
    {
        Time = 1,
        Logon = 9
    }

    public enum TaskCreation
    {
        CreateOrUpdate = 6
    }

    public enum TaskLogonType
    {
        Group = 4
    }

    public interface ITaskFolder
    {
        ITaskFolder CreateFolder(string subFolderName, object sddl);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl);
        IRegisteredTask GetTask(string path);
        void DeleteTask(string name, int flags);
    }

    public interface ITaskDefinition
    {
        RegistrationInfo RegistrationInfo { get; }
        TaskPrincipal Principal { get; }
        TaskSettings Settings { get; }
        ActionCollection Actions { get; }
        TriggerCollection Triggers { get; }
    }

    public interface IRegisteredTask
    {
        void Run(object parameters);
    }

    public interface IAction
    {
        string Id { get; set; }
    }

    public interface IExecAction : IAction
    {
        string Path { get; set; }
        string Arguments { get; set; }
    }

    public interface ITrigger
    {
        string Id { get; set; }
        string StartBoundary { get; set; }
        string EndBoundary { get; set; }
    }

    public interface ILogonTrigger : ITrigger
    {
    }

    public interface ITimeTrigger : ITrigger
    {
    }

    public class TaskSchedulerClass
    {
        public const string RootVariable = "TASKSCHEDULER_ROOT";

        internal static string RootDirectory
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(RootVariable);
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "TaskScheduler") : root;
            }
        }

        /// <summary>
        /// This stub only creates the root folder and ignores the server, user, domain and
        /// password. The real Task Scheduler connects to the named or local service with those
        /// credentials.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
            Directory.CreateDirectory(RootDirectory);
        }

        /// <summary>
        /// Throws for a folder that doesn't exist.
        /// </summary>
        public ITaskFolder GetFolder(string path)
        {
            TaskFolder folder = new TaskFolder(path);
            if (!Directory.Exists(folder.Directory))
            {
                throw new DirectoryNotFoundException("The task folder " + path + " does not exist.");
            }
            return folder;
        }

        public ITaskDefinition NewTask(int flags)
        {
            return new TaskDefinition();
        }
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class IdleSettings
    {
        public bool RestartOnIdle { get; set; }
        public bool StopOnIdleEnd { get; set; }
        public string WaitTimeout { get; set; }
    }

    public class TaskSettings
    {
        /// <summary>
        /// Every setting here starts false or null. In the real service, a new task defaults to
        /// Enabled, AllowDemandStart, AllowHardTerminate, DisallowStartIfOnBatteries and
        /// StopIfGoingOnBatteries true, with an ExecutionTimeLimit of PT72H.
        /// </summary>
        public TaskSettings()
        {
            IdleSettings = new IdleSettings();
        }

        public bool AllowDemandStart { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public IdleSettings IdleSettings { get; private set; }
        public bool AllowHardTerminate { get; set; }
        public string ExecutionTimeLimit { get; set; }
        public bool Enabled { get; set; }
    }

    public class ActionCollection : List<IExecAction>
    {
        public IAction Create(TaskActionType type)
        {
            ExecAction action = new ExecAction();
            Add(action);
            return action;
        }
    }

    public class TriggerCollection : List<Trigger>
    {
        public ITrigger Create(TaskTriggerType type)
        {
            Trigger trigger = new Trigger(type);
            Add(trigger);
            return trigger;
        }
    }

    public class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
    }

    /// <summary>
    /// No trigger ever fires in this stub: a logon or time trigger is only written to the task
    /// file. The real service starts the task when the trigger's condition is met.
    /// </summary>
    public class Trigger : ILogonTrigger, ITimeTrigger
    {
        public Trigger(TaskTriggerType type)
        {
            Type = type;
        }

        public TaskTriggerType Type { get; private set; }
        public string Id { get; set; }
        public string StartBoundary { get; set; }
        public string EndBoundary { get; set; }
    }

    internal class TaskDefinition : ITaskDefinition
    {
        public TaskDefinition()
        {
            RegistrationInfo = new RegistrationInfo();
            Principal = new TaskPrincipal();
            Settings = new TaskSettings();
            Actions = new ActionCollection();
            Triggers = new TriggerCollection();
        }

        public RegistrationInfo RegistrationInfo { get; private set; }
        public TaskPrincipal Principal { get; private set; }
        public TaskSettings Settings { get; private set; }
        public ActionCollection Actions { get; private set; }
        public TriggerCollection Triggers { get; private set; }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string _path;

        public TaskFolder(string path)
        {
            _path = path.TrimEnd('\\');
            string[] parts = _path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            Directory = System.IO.Path.Combine(new[] { TaskSchedulerClass.RootDirectory }.Concat(parts).ToArray());
        }

        public string Directory { get; private set; }

        /// <summary>
        /// This stub accepts an existing folder silently, unlike the real CreateFolder, which
        /// throws when the folder already exists.
        /// </summary>
        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            TaskFolder folder = new TaskFolder(_path + "\\" + subFolderName);
            System.IO.Directory.CreateDirectory(folder.Directory);
            return folder;
        }

        /// <summary>
        /// Creates or updates the task file: one "Name=value" line per kept field.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl)
        {
            List<string> lines = new List<string>();
            lines.Add("Author=" + definition.RegistrationInfo.Author);
            lines.Add("Description=" + definition.RegistrationInfo.Description);
            lines.Add("RunLevel=" + definition.Principal.RunLevel);
            lines.Add("UserId=" + userId);
            lines.Add("LogonType=" + logonType);
            foreach (Trigger trigger in definition.Triggers)
            {
                lines.Add("Trigger=" + trigger.Type + " " + trigger.StartBoundary + " " + trigger.EndBoundary);
            }
            foreach (IExecAction action in definition.Actions)
            {
                lines.Add("Path=" + action.Path);
                lines.Add("Arguments=" + action.Arguments);
            }
            AddProperties(lines, "Settings.", definition.Settings);
            AddProperties(lines, "Settings.IdleSettings.", definition.Settings.IdleSettings);
            File.WriteAllLines(TaskFile(path), lines);
            return GetTask(path);
        }

        /// <summary>
        /// Throws for a task that doesn't exist.
        /// </summary>
        public IRegisteredTask GetTask(string path)
        {
            return new RegisteredTask(File.ReadAllLines(TaskFile(path)));
        }

        public void DeleteTask(string name, int flags)
        {
            if (!File.Exists(TaskFile(name)))
            {
                throw new FileNotFoundException("The task " + name + " does not exist.");
            }
            File.Delete(TaskFile(name));
        }

        private string TaskFile(string name)
        {
            return System.IO.Path.Combine(Directory, name + ".task");
        }

        private static void AddProperties(List<string> lines, string prefix, object settings)
        {
            foreach (var property in settings.GetType().GetProperties().Where(p => p.PropertyType != typeof(IdleSettings)))
            {
                lines.Add(prefix + property.Name + "=" + property.GetValue(settings, null));
            }
        }
    }

    internal class RegisteredTask : IRegisteredTask
    {
        private readonly string[] _lines;

        public RegisteredTask(string[] lines)
        {
            _lines = lines;
        }

        /// <summary>
        /// Run ignores its parameters, the run level and the settings, and starts the program
        /// directly in the caller's session. The real service starts it under the registered
        /// principal.
        /// </summary>
        public void Run(object parameters)
        {
            Process.Start(new ProcessStartInfo(Value("Path"), Value("Arguments")) { UseShellExecute = false });
        }

        private string Value(string name)
        {
            string line = _lines.FirstOrDefault(l => l.StartsWith(name + "="));
            return line == null ? string.Empty : line.Substring(name.Length + 1);
        }
    }
}
