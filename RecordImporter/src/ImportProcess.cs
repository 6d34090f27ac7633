using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// What an import of external entities (S, given in pages U) into records (T) asks its converter:
    /// the converter reads the pages of the source, says which entities to import, makes and saves a
    /// record from each, and fills the record's values.
    /// </summary>
    public interface IExternalEntityConverter<S, T, U>
    {
        /// <summary>
        /// Values every record gets.
        /// </summary>
        FieldValueCollection AdditionalFieldValues { get; }

        bool FillSpecificData(S sourceObj, T targetObject);

        /// <summary>
        /// Before the first page; false stops the import.
        /// </summary>
        bool BeforeStartImport(ImportProcess<S, T, U> importProcess);

        /// <summary>
        /// The entities of the page to import next (param2 is the source's page); false when there is none.
        /// </summary>
        bool GetPageToImport(object param1, ref U param2, ref IList<S> nextPageToImport);

        bool ValidateAdd(S sourceObj, ImportProcess<S, T, U> importProcess);

        /// <summary>
        /// Makes or updates the record of the entity.
        /// </summary>
        T ImportOne(S sourceObj, ImportProcess<S, T, U> importProcess);

        /// <summary>
        /// After a page; false when there are no more pages.
        /// </summary>
        bool AfterPageImport(object param1, ref U param2);

        /// <summary>
        /// The ID of the entity that sorts the source's items (and marks where an import got to).
        /// </summary>
        string GetCommonID(S sourceEntity);

        /// <summary>
        /// The field that holds the records' IDs in the source.
        /// </summary>
        int GetExternalIDField();

        void AfterFinishImport(ImportProcess<S, T, U> importProcess);
    }

    /// <summary>
    /// One run of an import rule into a project: goes through the source's pages with the converter,
    /// counts what it processed, finds the records that match the entities, and keeps the rule's log.
    /// With UseImportContinuation, pages done in an earlier run that stopped are skipped and the
    /// last item of each page is kept as the place to resume from.
    /// </summary>
    public class ImportProcess<S, T, U>
    {
        public Profiler _profiler = new Profiler();

        public ImportProcess(VNProject projectImportedTo, ImportRule rule, ImportProcessParameters parameters)
        {
            Project = projectImportedTo;
            RuleDefinition = rule;
            Parameters = parameters ?? new ImportProcessParameters();
            if (rule.DtsRecord != null)
            {
                ImportContinuation = new ImportContinuation(rule, projectImportedTo);
            }
        }

        public VNProject Project { get; }
        public ImportRule RuleDefinition { get; }
        public ImportProcessParameters Parameters { get; }
        public IExternalEntityConverter<S, T, U> Converter { get; set; }
        public ProgressOfItemsProcessed Progress { get; } = new ProgressOfItemsProcessed();
        public ImportContinuation ImportContinuation { get; }

        /// <summary>
        /// Imports the pages: the first is param2 when it is a list of entities, else the converter's
        /// first; after each, the converter says whether there is another. param1 and param3 are the
        /// source's own (a request, say), handed to the converter.
        /// </summary>
        public void Import(object param1, ref U param2, IExternalEntityConverter<S, T, U> converter, object param3 = null)
        {
            Converter = converter;
            Progress.StartTime = DateTime.Now;
            if (Parameters.ResetCountersOnStart && RuleDefinition.DtsRecord != null)
            {
                ResetStoredCounters();
            }
            if (!string.IsNullOrEmpty(Parameters.FirstLogHeader))
            {
                RuleDefinition.Logger.LogInformation(Parameters.FirstLogHeader);
            }
            if (!converter.BeforeStartImport(this))
            {
                RuleDefinition.CommitLog(Parameters.LogNumber);
                return;
            }
            IList<S> page = param2 as IList<S>;
            if (page == null && !converter.GetPageToImport(param1, ref param2, ref page))
            {
                page = null;
            }
            while (page != null && !MaxReached())
            {
                ImportPage(page);
                if (!converter.AfterPageImport(param1, ref param2))
                {
                    break;
                }
                page = null;
                if (!converter.GetPageToImport(param1, ref param2, ref page))
                {
                    break;
                }
                if (page is U next)
                {
                    param2 = next;
                }
            }
            converter.AfterFinishImport(this);
            if (Parameters.UseImportContinuation && ImportContinuation != null && !MaxReached())
            {
                FieldValueCollection values = RuleDefinition.DtsRecord.FieldValuesToSave();
                ImportContinuation.ClearResumePoint(values);
                RuleDefinition.DtsRecord.Update(values);
            }
            RuleDefinition.Logger.LogInformation("Processed " + Progress.TotalProcessed + " items in " + Progress.CurrentPage + " pages.");
            RuleDefinition.CommitLog(Parameters.LogNumber);
            _profiler.Finish();
        }

        private bool MaxReached()
        {
            return RuleDefinition.MaxToProcess > 0 && Progress.TotalProcessed >= RuleDefinition.MaxToProcess;
        }

        private void ResetStoredCounters()
        {
            bool second = Parameters.LogNumber == 2;
            FieldValueCollection values = RuleDefinition.DtsRecord.FieldValuesToSave();
            values.Add(second ? ConfigurationItem.DtsFields.Total_Added2 : ConfigurationItem.DtsFields.Total_Added, 0);
            values.Add(second ? ConfigurationItem.DtsFields.Total_Processed2 : ConfigurationItem.DtsFields.Total_Processed, 0);
            values.Add(second ? ConfigurationItem.DtsFields.Total_Synchronized2 : ConfigurationItem.DtsFields.Total_Synchronized, 0);
            values.Add(ConfigurationItem.DtsFields.Total_Errors, 0);
            RuleDefinition.DtsRecord.Update(values);
        }

        /// <summary>
        /// Imports the page's entities that the converter accepts, up to the rule's most items, and
        /// notes the page's last item as the place to resume from; a page done in an earlier run
        /// that stopped is skipped when resuming.
        /// </summary>
        public void ImportPage(IList<S> page)
        {
            if (page == null)
            {
                return;
            }
            Progress.PageSize = page.Count;
            string lastItem = page.Count > 0 ? Converter.GetCommonID(page[page.Count - 1]) : "";
            if (Parameters.UseImportContinuation && ImportContinuation != null && ImportContinuation.IsPageAlreadyProcessed(lastItem, Progress))
            {
                Progress.CurrentPage++;
                return;
            }
            foreach (S item in page)
            {
                if (MaxReached())
                {
                    RuleDefinition.Logger.LogInformation("Stopped at the limit of " + RuleDefinition.MaxToProcess + " items.");
                    break;
                }
                _profiler.Start("ImportOne");
                if (Converter.ValidateAdd(item, this))
                {
                    Converter.ImportOne(item, this);
                }
                _profiler.Stop();
                Progress.TotalProcessed++;
                Progress.LastItemProcessed = Converter.GetCommonID(item);
            }
            Progress.CurrentPage++;
            if (Parameters.UseImportContinuation && ImportContinuation != null)
            {
                FieldValueCollection values = RuleDefinition.DtsRecord.FieldValuesToSave();
                ImportContinuation.SetResumePoint(lastItem, values);
                RuleDefinition.DtsRecord.Update(values);
            }
            RuleDefinition.Logger.LogInformation("Page " + Progress.CurrentPage + " done: " + page.Count + " items, " + Progress.TotalProcessed + " so far.", MqEventLog.EventLogLevel.Verbose);
            RuleDefinition.CommitLog(Parameters.LogNumber);
        }

        /// <summary>
        /// The record of the project that matches the entity, among those that meet the filter: the
        /// one whose external ID field (the converter's) holds the external ID, else the first whose
        /// field of the unique fields holds the entity's value of it. Null when none matches.
        /// </summary>
        public DtsRecord FindExistingMatchingEntity(string externalID, FieldValueCollection values, int[] uniqueFieldIDs, SQLStatementBuilder filter)
        {
            string where = filter?.WhereCondition ?? "";
            Field externalField = Project.Fields.GetField(Converter?.GetExternalIDField() ?? 0);
            int id = externalField != null ? FindID(externalField, externalID, where) : 0;
            foreach (int fieldID in uniqueFieldIDs ?? new int[0])
            {
                Field field = Project.Fields.GetField(fieldID);
                if (id <= 0 && field != null)
                {
                    id = FindID(field, values.GetValueS(fieldID), where);
                }
            }
            return id > 0 ? Project.Records.GetRecord(id, false) : null;
        }

        private int FindID(Field field, string value, string where)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }
            int[] ids = Project.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT TOP 1 [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(Project.MainDataTable) +
                " WHERE " + MqCenUtils.BracketString(field.Name) + " = @p0" + (where.Trim() != "" ? " AND (" + where + ")" : "") + " ORDER BY [" + DtsRecordCollection.FLD_ID + "]", value.Trim());
            return ids.Length > 0 ? ids[0] : 0;
        }
    }

    /// <summary>
    /// What every importer of records is.
    /// </summary>
    public interface IRecordImporter
    {
    }
}
