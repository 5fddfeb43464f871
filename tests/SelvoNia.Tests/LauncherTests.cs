/*
 * Runs the launcher executable under Mono as a child process, with TASKSCHEDULER_ROOT pointing at
 * a fresh temp folder, and checks its exit codes and the task files it leaves there. It covers an
 * instant task, registering and removing a logon task, and calling TaskCreator directly for a task
 * that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SelvoNia.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// xunit builds the class for each test, so each test gets its own task folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "tasks-" + Guid.NewGuid().ToString("N"));

        private int Launch(string arguments)
        {
            // The arguments follow the executable name, for example "/logon /bin/true -a".
            ProcessStartInfo info = new ProcessStartInfo("mono", "HPSALauncher.exe " + arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.EnvironmentVariables["TASKSCHEDULER_ROOT"] = _root;
            using (Process process = Process.Start(info))
            {
                // The exit is asserted before ExitCode is read, since reading ExitCode of a
                // running process throws.
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void InstantTask_RunsTheProgramAndIsRemoved()
        {
            string touched = Path.Combine(_root, "touched");

            // The launcher exits 0 before the touched file necessarily exists, so the file is
            // polled for up to 10 seconds.
            Assert.Equal(0, Launch("/bin/touch " + touched));

            Assert.True(AgentFixture.WaitFor(() => File.Exists(touched), 10));
            string folder = Path.Combine(_root, "Velvito-Calmelix", "IXVEVO Support Assistant");
            Assert.True(Directory.Exists(folder));
            // The task folder exists but is empty, which shows the instant task's file was removed
            // after it ran.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void LogonTask_IsRegisteredForTheUsersGroupAndRemovedOnce()
        {
            // The logon task is stored under the program's file name, so /bin/true gives
            // true.task, and the remaining "-a" becomes its Arguments.
            Assert.Equal(0, Launch("/logon /bin/true -a"));

            string[] task = File.ReadAllLines(Path.Combine(_root, "Velvito-Calmelix", "true.task"));
            Assert.Contains("RunLevel=Highest", task);
            Assert.Contains(@"UserId=BUILTIN\Users", task);
            Assert.Contains("LogonType=Group", task);
            Assert.Contains("Path=/bin/true", task);
            Assert.Contains("Arguments=-a", task);
            // The line reads "Trigger=Logon start end" split on spaces. The end is expected one
            // year after the start, within 2 seconds.
            string[] trigger = task.Single(l => l.StartsWith("Trigger=")).Split(' ');
            Assert.Equal("Trigger=Logon", trigger[0]);
            Assert.Equal(DateTime.Parse(trigger[1]).AddYears(1), DateTime.Parse(trigger[2]), TimeSpan.FromSeconds(2));

            Assert.Equal(0, Launch("/removelogon /bin/true"));
            Assert.False(File.Exists(Path.Combine(_root, "Velvito-Calmelix", "true.task")));
            // Removing the same task a second time fails with exit code 1.
            Assert.Equal(1, Launch("/removelogon /bin/true"));
        }

        [Fact]
        public void MissingTask_CannotBeStartedOrRemoved()
        {
            // TaskCreator runs inside this process here, so the variable is set in this process
            // rather than in a child's environment.
            Environment.SetEnvironmentVariable("TASKSCHEDULER_ROOT", _root);

            // Starting a task that does not exist must return without throwing; any exception
            // fails the test.
            HPSALauncher.ScheduleTask.TaskCreator.StartTask("missing");

            Assert.False(HPSALauncher.ScheduleTask.TaskCreator.RemoveTask("missing"));
            // RemoveTask returns false, and the task folder is still there afterwards.
            Assert.True(Directory.Exists(Path.Combine(_root, "Velvito-Calmelix", "IXVEVO Support Assistant")));
        }
    }
}
