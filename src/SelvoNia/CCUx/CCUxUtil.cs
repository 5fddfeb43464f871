/*
 * Runs the polling session through StateAPIUtil. It starts a one-shot timeout timer and sends the
 * available diagnostics once. The loop then fetches the next action, deletes it, and handles each
 * diagnostic in it as a quit, cancel or run request. Exit is signalled through the shared
 * AutoResetEvent, set either by a quit request or by the timer, whose Elapsed handler runs on a
 * thread-pool thread. ExitHandler stops the timer and cancels every diagnostic still tracked in
 * the running list.
 */
using IXVEVO.SupportAssistant.Engine.Utils;
using IXVEVO.SupportFramework.Common.Utilities;
using SelvoNia.AWS;
using SelvoNia.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace SelvoNia.CCUx
{
    class CCUxUtil
    {
        /// <summary>
        /// Set by a quit request or the timer, and checked with WaitOne(0), which does not block
        /// and resets the event when it succeeds, so each signal is taken by one check.
        /// </summary>
        private static AutoResetEvent _exitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Diagnostics started in this session; entries leave the list only when a cancel request
        /// prunes completed ones.
        /// </summary>
        private static List<ReceivedNextAction.Diagnose> _runningDiagnoseList;
        private static System.Timers.Timer _timeoutTimer;
        /// <summary>
        /// Both flags are set in this class and never cleared here.
        /// </summary>
        internal static bool Timeout { get; set; }
        internal static bool ReceivedQuit { get; set; }

        //"Start" the program to run
        public static void Start()
        {
            try
            {
                StartTimeoutTimer();

                StateAPIUtil.SendAvailableDiags();

                // An exit signal raised while the diagnostics were being sent ends the session
                // before polling starts.
                if (_exitEvent.WaitOne(0))
                {
                    ExitHandler();
                    return;
                }

                _runningDiagnoseList = new List<ReceivedNextAction.Diagnose>();

                while (true)
                {
                    // Seconds to wait before the next poll. It resets to 5 on every pass and takes
                    // each started diagnostic's CheckInterval, so the last one started in a batch
                    // wins. Example: runs with intervals 2 and 10 give a 10-second wait.
                    int checkInterval = 5;
                    string receivedJson = StateAPIUtil.ReceiveNextAction();
                    if (!String.IsNullOrEmpty(receivedJson))
                    {
                        ReceivedNextAction ra = SerializeUtil.Deserialize<ReceivedNextAction>(receivedJson);
                        // Empty JSON goes straight to the exit check; JSON with no diagnostics is
                        // only logged, and its action is not deleted.
                        if (ra != null && ra.DiagList != null && ra.DiagList.Count > 0)
                        {
                            // The action is deleted before any of its diagnostics is handled.
                            StateAPIUtil.DeleteAction();
                            IISReport.SetDiags(ra);

                            foreach (ReceivedNextAction.Diagnose diag in ra.DiagList)
                            {
                                // A quit request only sets the signal; later diagnostics in the
                                // same batch are still handled, and the loop exits at the check
                                // after the batch.
                                if (diag.ToQuit())
                                {
                                    ReceivedQuit = true;
                                    IISReport.SetStatus(IISReport.OverallStatus.Quit);
                                    _exitEvent.Set();
                                }
                                else if (diag.ToCancel())
                                {
                                    if(_runningDiagnoseList != null)
                                    {
                                        // Completed diagnostics are pruned first; i-- keeps the
                                        // index on the element that moved into the removed slot.
                                        for(int i = 0; i < _runningDiagnoseList.Count; i++)
                                        {
                                            if (_runningDiagnoseList[i].IsComplete())
                                            {
                                                _runningDiagnoseList.RemoveAt(i);
                                                i--;
                                            }
                                        }
                                        if (_runningDiagnoseList.Count > 0)
                                        {
                                            foreach(ReceivedNextAction.Diagnose runningDiag in _runningDiagnoseList)
                                            {
                                                // Every running diagnostic with the same Id is
                                                // cancelled, not just the first.
                                                if(diag.Id == runningDiag.Id)
                                                {
                                                    runningDiag.CancelAsync();
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Started diagnostics are tracked so that ExitHandler and
                                    // later cancel requests can reach them.
                                    diag.RunAsync();
                                    _runningDiagnoseList.Add(diag);
                                    checkInterval = diag.CheckInterval;
                                }
                            }
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("CCUxUtil.cs - Start() - No available Diag to do!", DebugLog.IndentType.None);
                            }
                        }
                    }

                    if (_exitEvent.WaitOne(0))
                    {
                        ExitHandler();
                        Thread.Sleep(5000);
                        return;
                    }

                    // With the default interval the loop polls about every 5 seconds plus the time
                    // the receive call takes.
                    Thread.Sleep(checkInterval * 1000);
                }
            }
            catch (Exception e)
            {
                // Any exception ends polling: the timeout timer stops, running diagnostics are
                // cancelled, and the error is recorded in the report status.
                ExitHandler();
                IISReport.SetStatus(IISReport.OverallStatus.UnhandledException);
                IISReport.SetError(e.Message);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("CCUxUtil.cs - Start() - Exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Cancels every tracked diagnostic, including completed ones that no cancel request has
        /// pruned yet; the null check covers an exit before the list is created.
        /// </summary>
        public static void ExitHandler()
        {
            StopTimeoutTimer();
            if(_runningDiagnoseList != null)
            {
                foreach(ReceivedNextAction.Diagnose diag in _runningDiagnoseList)
                {
                    diag.CancelAsync();
                }
            }
        }

        /// <summary>
        /// Interval is in milliseconds, so a command-line Timeout of 600 seconds gives 600000 ms;
        /// AutoReset false makes the timer fire once.
        /// </summary>
        private static void StartTimeoutTimer()
        {
            _timeoutTimer = new System.Timers.Timer();
            _timeoutTimer.Interval = CommandLineParser.Timeout * 1000;
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Elapsed += _timeoutTimer_Elapsed;
            _timeoutTimer.Start();
        }

        /// <summary>
        /// The loop sees the signal only at its next check, so the exit can lag by up to the
        /// current check interval.
        /// </summary>
        private static void _timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timeout = true;
            IISReport.SetStatus(IISReport.OverallStatus.Timeout);
            _exitEvent.Set();
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("CCUxUtil - _timeoutTimer_Elapsed - Timeout. To exit the program.", DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// The null check covers ExitHandler running before StartTimeoutTimer has created the
        /// timer.
        /// </summary>
        private static void StopTimeoutTimer()
        {
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Close();
            }
        }
    }
}
