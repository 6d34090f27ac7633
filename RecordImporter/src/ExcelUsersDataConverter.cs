/*
 * Prepares spreadsheet user rows in place before a UserDataConverter imports them. ConvertAll
 * stores the session and builds one UserDataConverter. Each row then goes through ConvertOneRow,
 * which rewrites the organization, category and groups cells from the rule's mapped fields and
 * then hands the row and its columns to that converter. The group and organization steps query the
 * session that ConvertAll stores, so they depend on ConvertAll running first. Exceptions are
 * logged and swallowed at each level, so one failing row or field does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MqUtilsNET;
using System.Data;

using MqCenCore;


namespace RecordImporter
{
	public class ExcelUsersDataConverter : ExcelDataConverter
	{
		/// <summary>
		/// Set by ConvertAll and read by the group-name lookup and by organization creation.
		/// </summary>
		private MqCensusSessionCore _session;

		public bool IsPowerSchoolImport = false;
		/// <summary>
		/// Passed on to the row converter only when IsPowerSchoolImport is set and both this object
		/// and its Schools dictionary are non-null.
		/// </summary>
		public PowerSchoolLocations Schools { get; internal set; }

		public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule)
		{
			try
			{
				// Stored before any row is converted, because the group and organization steps
				// read it.
				_session = session;
				if (records != null)
				{
					// One converter is shared by every row and carries the rule set on the next
					// line.
					UserDataConverter usrConv = new UserDataConverter(session);
					usrConv.ImportRule = rule;

					rule.Logger.LogInformation("Starting to prepare and convert the information of " + records.Rows.Count + " rows so VIZOR can import them.");
					int j = 0;
					foreach (DataRow row in records.Rows)
					{
						this.ConvertOneRow(row, rule, usrConv, records);
						j++;
						rule.Logger.LogInformation("Converted the information of row " + j, MqEventLog.EventLogLevel.Normal);
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		private void ConvertOneRow(DataRow row, ImportRule rule, UserDataConverter userDataConverter, DataTable records)
		{
			try
			{
				if (row != null)
				{
					// The organization step runs only when the rule maps the organization field
					// and the table has that field's external column.
					MappedField organizationFieldMap = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Organization.ID);
					if (organizationFieldMap != null && records.Columns.Contains(organizationFieldMap.ExternalFieldName))
					{
						this.ConvertRecordField_Organization(row, organizationFieldMap);
					}

					MappedField groupsFieldMap = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Groups.ID);

					// The exclusion list is checked for the category GID with a "PS" prefix; when
					// that entry is present, no category is derived.
					if (this.IsPowerSchoolImport && !rule.ExcludeUserFields.Contains("PS" + UserAccount.DtsFields.Category.GID))
					{
						if (!row.Table.Columns.Contains("Category"))
						{
							// Adds the column to the row's table on the first row that lacks it;
							// later rows find it already there.
							row.Table.Columns.Add("Category", typeof(string));
						}

						//if(CATEGORY is in the mapped fields) then we treat categories coming from positions = group values;
						MappedField categoryFieldMap = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Category.ID);
						// The category step runs before the groups step below, so it reads the raw
						// numeric positions rather than the group names they are turned into.
						if (categoryFieldMap != null && groupsFieldMap != null && records.Columns.Contains(groupsFieldMap.ExternalFieldName))
						{
							this.PowerSchoolConvertRecordField_Category(row, categoryFieldMap, groupsFieldMap);
						}
					}

					if (groupsFieldMap != null && records.Columns.Contains(groupsFieldMap.ExternalFieldName))
					{
						this.ConvertRecordField_Groups(row, groupsFieldMap);
					}


					// Stays null for other imports, so the converter gets no school lookup.
					Dictionary<int, string> schools = null;
					if (IsPowerSchoolImport)
					{
						if (this.Schools != null)
						{
							if (this.Schools.Schools != null)
							{
								schools = this.Schools.Schools;
							}
						}
					}
					userDataConverter.ConvertMappedDataRow(row, row.Table.Columns, schools);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Derives a category from the raw groups cell and writes it into the category mapping's
		/// column. Only a whole value of 1 or 4 gives "Teacher". Any other non-blank value gives
		/// "Employee", including "2" or a list such as "1;2" that does not parse as one number. A
		/// blank groups cell leaves the category cell unchanged.
		/// </summary>
		public void PowerSchoolConvertRecordField_Category(DataRow record, MappedField mappedField, MappedField mappedGroupsField)
		{
			if (mappedField == null || record == null || mappedGroupsField == null)
			{
				return;

			}

			string groupsValueFromPowerSchool = MqCenUtils.IfNull(record[mappedGroupsField.ExternalFieldName]);
			if (String.IsNullOrWhiteSpace(groupsValueFromPowerSchool))
			{
				return;

			}

			string newCategory = "Employee";
			int groupValue;
			if(int.TryParse(groupsValueFromPowerSchool, out groupValue))
			{
				if(groupValue==1 || groupValue==4)
				{ newCategory = "Teacher"; }
			}

			record[mappedField.ExternalFieldName] = newCategory;
		}

		/// <summary>
		/// Replaces a semicolon-separated list of positions with group names joined by ";". Numbers
		/// map 1 and 4 to Teachers, 2 and 3 to Employees, and any other number to Users.
		/// Non-numbers are looked up as group names in the session and dropped with a warning if
		/// not found. A blank cell, or a list where nothing is recognized, becomes the Users group.
		/// For example, "1; 4;Staff" with no group named Staff gives Teachers once, because
		/// duplicates are removed.
		/// </summary>
		private void ConvertRecordField_Groups(DataRow record, MappedField mappedField)
		{
			try
			{
				//positions are csv text in the excel file : "1", "1,2".
				//We need to process these into what we are importing against - SID or name of the group in VIZOR.
				if (mappedField == null || record == null)
				{
					return;

				}

				string positions = MqCenUtils.IfNull(record[mappedField.ExternalFieldName]);
				if (String.IsNullOrWhiteSpace(positions))
				{
					record[mappedField.ExternalFieldName] = UserGroup.BuiltinGroups.Users.Name;
				}
				else
				{
					List<string> ret = new List<string>();
					foreach (string pos in positions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string p = pos.Trim();
						int pi;
						if (int.TryParse(p, out pi))
						{
							DeclaredUserGroup uGrp = UserGroup.BuiltinGroups.Users;
							switch (pi)
							{
								case 1:
									uGrp = UserGroup.BuiltinGroups.Teachers;
									break;
								case 2:
								case 3:
									uGrp = UserGroup.BuiltinGroups.Employees;
									break;
								case 4:
									//risky - We have entries in the source file that say 4 for things like nurse and counselor
									uGrp = UserGroup.BuiltinGroups.Teachers;
									break;

								default:
									uGrp = UserGroup.BuiltinGroups.Users;
									break;
							}

							ret.Add(uGrp.Name);
						}
						else
						{
							//Not an int?
							UserGroup ug = this._session.UserGroups.Get(p);
							if (ug != null)
							{
								ret.Add(ug.GroupName);
							}
							else
							{
								MqEventLog.LogWarning($"Unknown group value: '{p}'. Ignored.");
							}

						}
					}

					if (ret.Count == 0)
					{
						ret.Add(UserGroup.BuiltinGroups.Users.Name);
					}

					var nonDuplicates = ret.Distinct().ToList();
					record[mappedField.ExternalFieldName] = String.Join(";", nonDuplicates);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Runs only when the mapping allows creating missing choice values. A non-empty
		/// organization not found in the session is created under the cell's name, with a note
		/// built from the row's first column. The cell is then replaced with the new ID as text. An
		/// existing name or an empty value is written back as it was.
		/// </summary>
		private void ConvertRecordField_Organization(DataRow record, MappedField mappedField)
		{
			try
			{
				//if we need to generate new org choice values, then we do it here.
				if (mappedField != null && record != null)
				{
					if (mappedField.CreateChoiceValIfMissing)
					{
						string org = MqCenUtils.IfNull(record[mappedField.ExternalFieldName]);
						if (org != "")
						{
							if (!_session.Organizations.Exists(org))
							{
								UserAccountBase uab = new UserAccountBase();
								uab.Name = org;
								int newID = _session.Organizations.Create(uab, "Created from CSV/Excel, " + MqCenUtils.IfNull(record[0]));
								org = newID.ToString();
							}
						}
						record[mappedField.ExternalFieldName] = org;
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}
	}
}
