using System;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// What one run of an import is asked to do; the rule's own settings apply where these don't say.
    /// </summary>
    public class ImportProcessParameters
    {
        public ImportRule.ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get; set; } = ImportRule.ImportNewItemsAndSyncEnum.ADD_AND_SYNC;
        public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }

        /// <summary>
        /// When set, only these fields are saved.
        /// </summary>
        public int[] OnlyImportTheseFields { get; set; }

        public int EstimatedTotalToProcess { get; set; }

        /// <summary>
        /// Which of the rule's logs and totals the run writes (1 or 2).
        /// </summary>
        public int LogNumber { get; set; } = 1;

        public string FirstLogHeader { get; set; } = "";

        /// <summary>
        /// The source's items changed from (and until) these times; MaxValue leaves them unset.
        /// </summary>
        public DateTime ImportFromTS { get; set; } = DateTime.MaxValue;
        public DateTime ImportUntilTS { get; set; } = DateTime.MaxValue;

        public bool QueryNewEntitiesOnly { get; set; }

        /// <summary>
        /// One item of the source only, by its ID.
        /// </summary>
        public string ImportItemOnly { get; set; } = "";

        /// <summary>
        /// Resume an import that stopped, skipping the pages done (see ImportContinuation).
        /// </summary>
        public bool UseImportContinuation { get; set; }

        public bool ResetCountersOnStart { get; set; } = true;
        public string OverWrite_Source_Filter_1 { get; set; } = "";
        public bool ImportMinimumSourceInfo { get; set; }
        public bool ImportInactiveOrDeprovisionedItems { get; set; }
    }

    /// <summary>
    /// How far an import got: the page, the last item done and the count.
    /// </summary>
    public class ProgressOfItemsProcessed
    {
        public int CurrentPage { get; set; }
        public string LastItemProcessed { get; set; } = "";
        public int PageSize { get; set; }
        public int TotalProcessed { get; set; }
        public DateTime StartTime { get; set; } = DateTime.Now;

        /// <summary>
        /// A page of the operation is done: says how far it got in the rule's log and saves the log,
        /// so that the progress can be followed while the import runs.
        /// </summary>
        public void OnPageComplete(string operation, ImportRule rule)
        {
            double minutes = (DateTime.Now - StartTime).TotalMinutes;
            rule.Logger.LogInformation(operation + ": page " + CurrentPage + " done, " + TotalProcessed + " items processed" +
                (LastItemProcessed != "" ? ", the last " + LastItemProcessed : "") + (minutes > 0 ? ", " + Math.Round(TotalProcessed / minutes) + " a minute." : "."));
            rule.CommitLog(1);
        }
    }
}
