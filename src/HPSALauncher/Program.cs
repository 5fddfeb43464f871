/*
 * Turns its arguments into TaskCreator calls and names each task after the target executable's
 * file name without its extension. With /logon or /removelogon followed by a path, it registers or
 * removes a logon task. Otherwise the first argument is the program, and an instant task for it is
 * registered, started and removed. The exit code is 0 on success and 1 on a failure or when there
 * are no arguments.
 */
using System.IO;
using System.Linq;
using HPSALauncher.ScheduleTask;

namespace HPSALauncher
{
    class Program
    {
        private const string Description = "Starts an IXVEVO Support Assistant program through the Task Scheduler.";

        /// <summary>
        /// HPSALauncher.exe &lt;exePath&gt; [arguments]: registers, starts and removes an instant task.
        /// /logon &lt;exePath&gt; [arguments] registers a logon task; /removelogon &lt;exePath&gt; removes it.
        /// </summary>
        static int Main(string[] args)
        {
            // With only one argument, /logon or /removelogon is not matched here and goes on below
            // as the program path.
            if (args.Length > 1 && (args[0] == "/logon" || args[0] == "/removelogon"))
            {
                string logonTaskName = Path.GetFileNameWithoutExtension(args[1]);
                bool done = args[0] == "/logon"
                    ? TaskCreator.CreateLogonTask(logonTaskName, Description, args[1], string.Join(" ", args.Skip(2)))
                    : TaskCreator.RemoveLogonTask(logonTaskName);
                return done ? 0 : 1;
            }
            if (args.Length == 0)
            {
                return 1;
            }
            string taskName = Path.GetFileNameWithoutExtension(args[0]);
            if (!TaskCreator.CreateInstantTask(taskName, Description, args[0], string.Join(" ", args.Skip(1))))
            {
                return 1;
            }
            // The result of StartTask is not checked, so the exit code is 0 once creation has
            // succeeded.
            TaskCreator.StartTask(taskName);
            TaskCreator.RemoveTask(taskName);
            return 0;
        }
    }
}
