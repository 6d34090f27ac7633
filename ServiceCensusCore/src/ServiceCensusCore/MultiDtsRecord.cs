/*
 * Builds the field values for one record by joining values shared by every record with values
 * unique to it. On the first GetFieldValues call, the shared values, given as &-separated pairs,
 * are parsed once, any unique field is removed from them, and the result is cached as an ID
 * string. Each call then appends id=value pairs built from a CSV line whose items map in order
 * onto the unique fields.
 */
using System;
using System.Collections.Generic;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using CyneZo;

namespace ServiceCensusCore
{
	/// <summary>
	/// Giuven a string with semi colon (;) separated field ids an their values, create a dts record
	/// </summary>
	public class MultiDtsRecord
	{
		VNProject _project;
		const string DELIM = ";";
		string _sCommonFieldVals = "";
		string _commonFieldValsStringIDs = "";
		FieldValueCollection _commonFieldVals;
		List<FieldSimple> _uniqueFields;

		public MultiDtsRecord(VNProject project, string sCommonFieldVals, List<FieldSimple> uniqueFields)
		{
			this._project = project;
			this._sCommonFieldVals = sCommonFieldVals;
			this._uniqueFields = uniqueFields;
			_commonFieldVals = new FieldValueCollection(_project);
		}

		public FieldValueCollection GetFieldValues(string uniqueVals)
		{
			FieldValueCollection fvc = new FieldValueCollection(_project);
			try
			{
				string uniqueFieldVals = GetUniqueFieldValues(uniqueVals);
				if (_commonFieldValsStringIDs == "")
				{
					LoadCommonFieldValues();
					_commonFieldValsStringIDs = _commonFieldVals.ToStringIDs(false);
				}
				// The shared part comes first. For example, with shared text S and the CSV line
				// x,y for unique fields 7 and 9, the string loaded is S + ";7=x;9=y;".
				string valsToSave = _commonFieldValsStringIDs + DELIM + uniqueFieldVals;

				fvc.Load(valsToSave, DELIM);

			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}

			return fvc;

		}

		private void LoadCommonFieldValues()
		{

			try
			{
				_commonFieldVals = new FieldValueCollection(_project);
				_commonFieldVals.Load(_sCommonFieldVals, "&");
				//make sure that the common fields don't contain the unique fields.
				int fldPos = 0;
				// Dropping unique fields from the shared set stops a shared value from also being
				// loaded for a field that each record sets itself.
				foreach (var fld in _uniqueFields)
				{
					if (_commonFieldVals.Exists(fld.ID, out fldPos))
					{
						_commonFieldVals.Remove(fld.ID);
					}
				}
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		private string GetUniqueFieldValues(string uniqueValues)
		{
			string ss = "";
			try
			{
				string[] vals = CSV.SplitLine(uniqueValues);
				int iVal = 0;
				foreach (FieldSimple uniFld in _uniqueFields)
				{
					// CSV items beyond the number of unique fields are ignored; if there are fewer
					// items, the remaining unique fields get no entry.
					if (vals.Length > iVal)
					{
						string val = vals[iVal];
						ss += uniFld.ID + "=" + val + DELIM;
						iVal++;
					}
				}
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}

			return ss;
		}

	}
}
