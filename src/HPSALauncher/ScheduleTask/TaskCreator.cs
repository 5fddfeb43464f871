/*
 * Creates, starts and deletes Windows Task Scheduler tasks that run a given executable with given
 * arguments. The tasks are kept in a folder named by VelvitoCalmelix under the scheduler root, or
 * in a hpsaName subfolder below it. Each method opens its own connection to the local scheduler,
 * gets its folder through one of the two folder helpers, and then registers, runs or deletes a
 * task there. Logon tasks live in the parent folder and instant tasks in the subfolder, so
 * StartTask and RemoveTask only find instant tasks and RemoveLogonTask only finds logon tasks.
 * Failures become a false return or, in StartTask, are dropped.
 */
using System;
using IXVEVO.SupportFramework.Common.Utilities;
using TaskScheduler;

namespace HPSALauncher.ScheduleTask
{
    public class TaskCreator
    {
        /// <summary>
        /// Returns the subfolder two levels below the root and creates either level that cannot be
        /// opened. The parent step repeats GetHPFolder because the child has to be created through
        /// the parent folder object.
        /// </summary>
        private static ITaskFolder GetHPSAFolder()
        {
            TaskSchedulerClass objService = new TaskSchedulerClass();
            // Connect with all nulls binds to the local computer as the current user, and every
            // GetFolder or NewTask call needs this first.
            objService.Connect(null, null, null, null);
            ITaskFolder objHPFolder = null;
            ITaskFolder objHPSAFolder = null;

            try
            {
                // GetFolder throws when the path does not exist, so the catch below is the
                // create-on-first-use path.
                objHPFolder = objService.GetFolder('\\' + VelvitoCalmelix);
            }
            catch (Exception)
            {
                // The folder is created under the root with no explicit security descriptor.
                objHPFolder = objService.GetFolder(@"\").CreateFolder(VelvitoCalmelix, null);
            }

            // If CreateFolder threw inside the catch, that exception has already left this method,
            // so this check only guards a null returned without an exception.
            if (objHPFolder != null)
            {
                try
                {
                    // The path is absolute: a backslash, VelvitoCalmelix, another backslash, then
                    // hpsaName.
                    objHPSAFolder = objService.GetFolder('\\' + VelvitoCalmelix + "\\" + hpsaName);
                }
                catch (Exception)
                {
                    objHPSAFolder = objHPFolder.CreateFolder(hpsaName, null);
                }
            }

            return objHPSAFolder;
        }

        static string hpsaName = "IXVEVO Support Assistant";
        static readonly string VelvitoCalmelix = "Velvito-Calmelix";
        public static bool disableIdleSetting = false;

        /// <summary>
        /// Does the same lookup-or-create as the first half of GetHPSAFolder and returns the parent
        /// folder, which is where CreateLogonTask stores tasks.
        /// </summary>
        private static ITaskFolder GetHPFolder()
        {
            TaskSchedulerClass objService = new TaskSchedulerClass();
            objService.Connect(null, null, null, null);
            ITaskFolder objHPFolder = null;

            try
            {
                objHPFolder = objService.GetFolder('\\' + VelvitoCalmelix);
            }
            catch (Exception)
            {
                objHPFolder = objService.GetFolder(@"\").CreateFolder(VelvitoCalmelix, null);
            }

            return objHPFolder;
        }

        /// <summary>
        /// Registers a task that runs strExePath with commandLineSwitch at logon for the local
        /// Users group, at the highest run level. A task with the same name is replaced. Returns
        /// false if any scheduler call throws.
        /// </summary>
        internal static bool CreateLogonTask(string taskName, string description, string strExePath, string commandLineSwitch)
        {
            try
            {
                TaskSchedulerClass objService = new TaskSchedulerClass();

                objService.Connect(null, null, null, null);

                // NewTask(0) returns an unsaved definition, and nothing reaches the scheduler
                // until RegisterTaskDefinition below.
                ITaskDefinition objTask = objService.NewTask(0);

                objTask.RegistrationInfo.Author = "IXVEVO Inc.";
                objTask.RegistrationInfo.Description = description;
                // Highest requests the elevated token where the user has one; CreateInstantTask
                // uses LUA instead.
                objTask.Principal.RunLevel = TaskRunLevel.Highest;
                objTask.Settings.AllowDemandStart = true;
                objTask.Settings.StartWhenAvailable = true;
                objTask.Settings.DisallowStartIfOnBatteries = false;
                objTask.Settings.StopIfGoingOnBatteries = false;
                objTask.Settings.RunOnlyIfIdle = false;
                objTask.Settings.IdleSettings.RestartOnIdle = false;
                objTask.Settings.IdleSettings.StopOnIdleEnd = false;
                // PT0S and PT1H are ISO 8601 durations: zero seconds of idle wait and a one-hour
                // execution limit.
                objTask.Settings.IdleSettings.WaitTimeout = "PT0S";
                objTask.Settings.AllowHardTerminate = false;
                objTask.Settings.ExecutionTimeLimit = "PT1H";
                objTask.Settings.Enabled = true;

                // Actions.Create returns a general action, and the cast to IExecAction holds only
                // because Execute was requested.
                IExecAction objExecAction = (IExecAction)objTask.Actions.Create(TaskActionType.Execute);
                objExecAction.Id = "Action";
                objExecAction.Path = strExePath;
                objExecAction.Arguments = commandLineSwitch;


                ILogonTrigger trig = (ILogonTrigger)objTask.Triggers.Create(TaskTriggerType.Logon);

                System.DateTime currentDateTime = System.DateTime.Now;
                // Boundaries are local time with no offset, and the fixed en-US culture keeps the
                // format independent of the machine's culture. For example, a call at 14:05:09
                // local gives a start that ends in T14:05:09.
                trig.StartBoundary = currentDateTime.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US"));
                currentDateTime = System.DateTime.Now;
                // The clock is read a second time, so the end is one year after that second read,
                // slightly later than the start. The trigger stops firing once the end passes.
                currentDateTime = currentDateTime.AddYears(1);
                trig.EndBoundary = currentDateTime.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US"));

                ITaskFolder objHPFolder = GetHPFolder();
                if (objHPFolder != null)
                {
                    // Translating the well-known Users SID gives the group's local account name,
                    // which depends on the system language.
                    string user = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value;
                    // CreateOrUpdate overwrites a task with the same name. The Group logon type
                    // with a null password registers the task for the group, and the empty string
                    // sets no security descriptor.
                    objHPFolder.RegisterTaskDefinition(
                        taskName,
                        objTask,
                        (int)TaskCreation.CreateOrUpdate,
                        user,
                        null,
                        TaskLogonType.Group,
                        string.Empty
                    );
                }
            }
            catch (Exception ex)
            {
                // The exception is logged only when debug logging is on; otherwise the caller sees
                // just false.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("TaskCreator - CreateLogonTask() - Exception: " + taskName + ": " + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers or replaces a task in the subfolder that runs strExePath from a time trigger
        /// that starts now and ends one hour later, at the non-elevated LUA run level. Returns
        /// false if any scheduler call throws.
        /// </summary>
        internal static bool CreateInstantTask(string taskName, string description, string strExePath, string commandLineSwitch)
        {
            try
            {
                TaskSchedulerClass objService = new TaskSchedulerClass();

                objService.Connect(null, null, null, null);

                ITaskDefinition objTask = objService.NewTask(0);

                objTask.RegistrationInfo.Author = "IXVEVO Inc.";
                objTask.RegistrationInfo.Description = description;
                objTask.Principal.RunLevel = TaskRunLevel.LUA;
                objTask.Settings.AllowDemandStart = true;
                objTask.Settings.StartWhenAvailable = true;
                objTask.Settings.DisallowStartIfOnBatteries = false;
                objTask.Settings.StopIfGoingOnBatteries = false;
                objTask.Settings.RunOnlyIfIdle = false;
                objTask.Settings.IdleSettings.RestartOnIdle = false;
                objTask.Settings.IdleSettings.StopOnIdleEnd = false;
                objTask.Settings.IdleSettings.WaitTimeout = "PT0S";
                objTask.Settings.AllowHardTerminate = false;
                objTask.Settings.ExecutionTimeLimit = "PT1H";
                objTask.Settings.Enabled = true;

                IExecAction objExecAction = (IExecAction)objTask.Actions.Create(TaskActionType.Execute);
                objExecAction.Id = "Action";
                objExecAction.Path = strExePath;
                objExecAction.Arguments = commandLineSwitch;

                // This read sets the start boundary to the moment of the call, so the trigger is
                // due at once.
                System.DateTime currentDateTime = System.DateTime.Now;

                ITimeTrigger trig = (ITimeTrigger)objTask.Triggers.Create(TaskTriggerType.Time);
                trig.Id = "Time";
                trig.StartBoundary = currentDateTime.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US"));
                currentDateTime = System.DateTime.Now;
                // The end is one hour after a second clock read, and AddHours rolls the date. For
                // example, a start at 23:30:00 gives an end of 00:30:00 on the next day.
                currentDateTime = currentDateTime.AddHours(1);
                trig.EndBoundary = currentDateTime.ToString("yyyy-MM-ddTHH:mm:ss", new System.Globalization.CultureInfo("en-US"));

                // Instant tasks go into the subfolder, which is where StartTask and RemoveTask
                // look for them.
                ITaskFolder hpsaFolder = GetHPSAFolder();
                if (hpsaFolder != null)
                {
                    string user = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value;
                    hpsaFolder.RegisterTaskDefinition(
                        taskName,
                        objTask,
                        (int)TaskCreation.CreateOrUpdate,
                        user,
                        null,
                        TaskLogonType.Group,
                        string.Empty
                    );
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("HPSALauncher.Task.TaskCreator - RegisterInstantTask() - Error creating " + taskName + ": " + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs a task from the subfolder on demand. Run(null) passes no parameters, and
        /// AllowDemandStart, which both create methods set, permits the call. Every exception is
        /// swallowed, so the caller cannot tell whether the task started.
        /// </summary>
        internal static void StartTask(string strName)
        {
            try
            {
                ITaskFolder hpsaFolder = GetHPSAFolder();
                if (hpsaFolder != null)
                {
                    IRegisteredTask objTask = hpsaFolder.GetTask(strName);

                    if (objTask != null)
                    {
                        objTask.Run(null);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes a named task from the subfolder when GetTask returns it. Returns false only when
        /// a scheduler call throws.
        /// </summary>
        internal static bool RemoveTask(string taskName)
        {
            try
            {
                ITaskFolder objHPSAFolder = GetHPSAFolder();
                if (objHPSAFolder != null && objHPSAFolder.GetTask(taskName) != null)
                {
                    // The second argument of DeleteTask is its flags value, passed as 0.
                    objHPSAFolder.DeleteTask(taskName, 0);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does the same as RemoveTask, but on the parent folder where CreateLogonTask stores
        /// tasks. The debug message is written before DeleteTask runs, so it appears even if the
        /// delete then throws.
        /// </summary>
        internal static bool RemoveLogonTask(string taskName)
        {
            try
            {
                ITaskFolder objHPFolder = GetHPFolder();
                if (objHPFolder != null && objHPFolder.GetTask(taskName) != null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("TaskCreator - RemoveLogonTask() - Logon task was removed: " + taskName);
                    }
                    objHPFolder.DeleteTask(taskName, 0);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
