/*
 * Tracks the progress of one diagnostic and its actions: the constructor marks every action as
 * running at 0, and UpdateActionStatus sets the overall figure and marks one action completed.
 */
using System;
using System.Collections.Generic;

namespace SelvoNia.CCUx
{
    class DiagnosticProgress
    {
        public int Diag { get; set; }//Needed for all apps to identify the diagonose id
        public int OverallProgress { get; set; }//This should be 0 to 100, -1 when there are no actions
        public List<ActionStatus> ActionList { get; set; }

        /// <summary>
        /// A null or empty id list gives OverallProgress -1 and leaves ActionList null; duplicate
        /// ids each get their own entry.
        /// </summary>
        public DiagnosticProgress(int diagId, List<int> actionIdList)
        {
            Diag = diagId;
            if(actionIdList != null && actionIdList.Count > 0)
            {
                OverallProgress = 0;
                ActionList = new List<ActionStatus>();
                foreach (int actionId in actionIdList)
                {
                    ActionStatus action = new ActionStatus();
                    action.Id = actionId;
                    action.StatusId = 0;
                    action.Status = "Running";
                    action.Progress = 0;
                    ActionList.Add(action);
                }
            }
            else
            {
                OverallProgress = -1;
            }
        }

        /// <summary>
        /// The overall value is stored as given, even for an unknown action id. Only the first
        /// action with a matching id is marked: for ids [3, 3] and a completion of 3, only the
        /// first entry completes.
        /// </summary>
        public void UpdateActionStatus(int completeActionID, int overallProgress)
        {
            OverallProgress = overallProgress;
            if (ActionList != null && ActionList.Count > 0)
            {
                foreach (ActionStatus action in ActionList)
                {
                    if (action.Id == completeActionID)
                    {
                        action.StatusId = 1;
                        action.Status = "Completed";
                        action.Progress = 100;
                        break;
                    }
                }
            }
            return;
        }

        public class ActionStatus
        {
            public int Id { get; set; }                 //Action ID, should be consistent over updates.
            public int StatusId { get; set; }           //0, running; 1: complete (100%)
            public string Status { get; set; }          // Running, Completed
            public int Progress { get; set; }           //0-100
        }
    }
}
