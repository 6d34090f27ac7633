/*
 * Tracks where an interrupted import stopped so a later run can skip pages it already handled. The
 * constructor reads the rule record's stored last imported item and when that field last changed.
 * IsPageAlreadyProcessed compares each page's last item with that stored item, and
 * LastImportFullyCompleted decides whether a stored resume point belongs to a stalled run.
 * SetResumePoint and ClearResumePoint only stage values into the caller's field collection, which
 * the caller must save. The last completed import time is fetched once and then cached.
 */
using System;
using MqUtilsNET;

using MqCenCore;
using CyneZo;
using RecordImporter.Enums;

namespace RecordImporter
{
	public class ImportContinuation
	{
		private ImportRule _importRule;

		private string _lastImportedItem;
		/// <summary>
		/// Falls back to DateTime.MinValue when the field has no change history.
		/// </summary>
		private DateTime _lastImportedTimestamp = DateTime.MinValue;
		/// <summary>
		/// DateTime.MinValue here means the value has not been fetched yet; see
		/// GetLastCompletedImportTS.
		/// </summary>
		private DateTime _lastFullRun = DateTime.MinValue;

		private VNProject _projectImportedTo;

		public ImportContinuation(ImportRule importRule, VNProject projectImportedTo)
		{
			_importRule = importRule;

			_projectImportedTo = projectImportedTo;
			_lastImportedItem = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem);
			DtsRecHistoryChange change = _importRule.DtsRecord.History.GetMostRecentChange(ConfigurationItem.DtsFields.LastImportedItem);
			if (change != null) _lastImportedTimestamp = change.TimeStamp;
			else
			{
				_lastImportedTimestamp = DateTime.MinValue;
			}
		}

		public string LastImportedItemInDB
		{
			get { return _lastImportedItem; }
		}

		public DateTime LastImportedTimestamp
		{
			get { return _lastImportedTimestamp; }
		}

		/// <summary>
		/// Returns true when no resume point is stored, or when the latest activity found by
		/// GetMostRecentImportTimestamp is at most 60 minutes old. It returns false only for a
		/// resume point whose last activity is older than that. For example, a resume point with
		/// activity 90 minutes ago gives false, and one with activity 30 minutes ago gives true.
		/// With no history at all the timestamp is DateTime.MinValue, so the span is huge and the
		/// result is false.
		/// </summary>
		public bool LastImportFullyCompleted()
		{
			//There's more data to be synced if a resume point exists
			//and the last run of the sync was more than the allocated processing time minutes ago.
			int minutesRequired = 60;
			bool ret = true;
			if (String.IsNullOrEmpty(LastImportedItemInDB))
			{
				ret = true;
			}
			else
			{
				DateTime mostRecentImportDate = GetMostRecentImportTimestamp();
				TimeSpan ts = DateTime.Now.Subtract(mostRecentImportDate);
				if (ts.TotalMinutes > minutesRequired)
				{
					ret = false;
				}
				else
				{
					ret = true;
				}
			}

			return ret;
		}


			/// <summary>
			/// Returns true when the page's last item sorts at or before the stored item by
			/// string.CompareTo, meaning the whole page lies at or before the resume point. This
			/// holds only if pages arrive in ascending order of that key. For example, with "m"
			/// stored, a page ending at "k" is skipped and one ending at "q" is processed. With no
			/// stored item, or an empty key for the page, the result is false.
			/// </summary>
			public bool IsPageAlreadyProcessed(string lastItemInCurrentPage, ProgressOfItemsProcessed importProgress)
		{
			bool ret = false;

			try
			{
				if (!String.IsNullOrEmpty(lastItemInCurrentPage))
				{
					if (!String.IsNullOrEmpty(this.LastImportedItemInDB))
					{
						if (lastItemInCurrentPage.CompareTo(this.LastImportedItemInDB) <= 0)
						{
							ret = true;
							_importRule.Logger.LogInformation("The last sync was not complete. Skipping the current page of the import until reaching item: " +
								this.LastImportedItemInDB + " , which was the last item sync'ed in the database. The last item in this current page to sync is " + lastItemInCurrentPage +
								".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed + " , for Tenant ID:" + _importRule.TenantID,
								MqEventLog.EventLogLevel.Normal);
						}
						else
						{
							//We found an item that has not been processed yet.
							_importRule.Logger.LogInformation("The last sync was not complete and we now have found a page to process " +
								" (last item in this page: " +lastItemInCurrentPage + " vs the last item sync'ed in the database: " +
								this.LastImportedItemInDB + ".\nCurrent query page: " +
								importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed + " , for Tenant ID:" + _importRule.TenantID,
								MqEventLog.EventLogLevel.Normal);

						}
					}
				}
				else
				{
					_importRule.Logger.LogInformation("We did not get a valid ID for the last item in this page. Chewck with development. The last item sync'ed in the database: " +
						this.LastImportedItemInDB + ".\nCurrent query page: " + importProgress.CurrentPage +
						".\nTotal processed so far: " + importProgress.TotalProcessed + " , for Tenant ID:" + _importRule.TenantID);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return ret;
		}


		/// <summary>
		/// Moves the record's LastRun field back to the last completed import time, but only when
		/// that time is earlier, and saves the record immediately.
		/// </summary>
		private void ResetLastRunTime()
		{
			//Reset last run to the last completed import.
			DateTime lastImport = this.GetLastCompletedImportTS();
			if (lastImport < _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun))
			{
				FieldValueCollection flds = _importRule.DtsRecord.FieldValuesToSave();
				flds.Add(ConfigurationItem.DtsFields.LastRun, lastImport);
				_importRule.DtsRecord.Update(flds);
				MqEventLog.LogInformation("Resetting the last run of the import for Tenant " + _importRule.TenantID + " to " + lastImport);
			}
		}

		/// <summary>
		/// Queries the rule on first use and caches the result; if the rule returns
		/// DateTime.MinValue, the query repeats on every call.
		/// </summary>
		public DateTime GetLastCompletedImportTS()
		{
			if (_lastFullRun == DateTime.MinValue)
			{
				_lastFullRun = _importRule.GetLastCompletedImportTS(_projectImportedTo);
			}

			return _lastFullRun;
		}

		/// <summary>
		/// A null or empty item adds nothing, leaving whatever value the collection or record
		/// already holds.
		/// </summary>
		public void SetResumePoint(string lastItemImported, FieldValueCollection saveFlds)
		{
			if (!String.IsNullOrEmpty(lastItemImported))
			{
				saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, lastItemImported);
			}
		}

		public void ClearResumePoint(FieldValueCollection saveFlds)
		{
			// Clears with an empty string, which LastImportFullyCompleted and
			// IsPageAlreadyProcessed treat as no resume point.
			saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, "");
		}

		/// <summary>
		/// Takes the latest of the change timestamps of the two processed-total fields. For the
		/// AzureAD_RecentUsers template it also considers the time of the last imported asset
		/// record. On an exception it logs and returns whatever was found before the failure, or
		/// DateTime.MinValue.
		/// </summary>
		private DateTime GetMostRecentImportTimestamp()
		{
			DateTime mostRecentImportFoundInDB = DateTime.MinValue;
			try
			{
				DtsRecHistoryChange change = _importRule.DtsRecord.History.GetMostRecentChange(ConfigurationItem.DtsFields.Total_Processed);
				if (change != null)
				{
					mostRecentImportFoundInDB = change.TimeStamp;
				}

				change = _importRule.DtsRecord.History.GetMostRecentChange(ConfigurationItem.DtsFields.Total_Processed2);
				if (change != null)
				{
					if (change.TimeStamp > mostRecentImportFoundInDB)
					{
						mostRecentImportFoundInDB = change.TimeStamp;
					}
				}

				if (_projectImportedTo.TemplateID == VNProject.ProjTemplate.AzureAD_RecentUsers)
				{
					DateTime ts = _importRule.LastTSRecordImported_Assets(_projectImportedTo);
					if (ts > mostRecentImportFoundInDB)
					{
						mostRecentImportFoundInDB = ts;
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return mostRecentImportFoundInDB;
		}
	}
}
