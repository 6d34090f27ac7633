/*
 * Turns a list of objects into a DataTable with one string-typed column per property, then lets an
 * optional IImportRecordConverter adjust the rows. Convert adds the converter's required mapped
 * fields to the rule and builds columns from the first object's properties. It then loads one row
 * per accepted object, up to the rule's item limit, and finally passes every cell through the
 * converter. With ConvertPropertiesInLowerLevels set, nested properties become columns named by
 * dotted paths such as "Address.City"; the column builder and the row loader walk properties the
 * same way, so the names match. The table belongs to the instance, so repeated Convert calls add
 * to the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Collections;

using RecordImporter.Enums;
using MqUtilsNET;
using MqCenCore;

using CyneZo;

namespace RecordImporter
{
	public class ImportToDataTableConverter
	{
		/// <summary>
		/// Created once in the constructor and never replaced.
		/// </summary>
		private DataTable _dataTable;
		
		public bool ConvertPropertiesInLowerLevels;
		public IImportRecordConverter CustomConverter { get; set; }

		/// <summary>
		/// With no custom converter; the caller sets ConvertPropertiesInLowerLevels and CustomConverter.
		/// </summary>
		public ImportToDataTableConverter() : this(null)
		{
		}

		/// <summary>
		/// ConvertPropertiesInLowerLevels is copied from the converter; without a converter it is
		/// false.
		/// </summary>
		public ImportToDataTableConverter(IImportRecordConverter converter)
		{
			_dataTable = new DataTable();

			bool convertLowLevelProperties = false;
			if (converter != null)
			{
				this.CustomConverter = converter;
				convertLowLevelProperties = this.CustomConverter.ConvertPropertiesInLowerLevels;
			}
			this.ConvertPropertiesInLowerLevels = convertLowLevelProperties;
		}


		/// <summary>
		/// The limit counts only rows actually added: i starts at 1 and grows after each accepted
		/// object. With a limit of 3, the loop breaks right after the third added row, when i is 4.
		/// A limit of 0 or below means no limit. An empty list throws at its first element; the
		/// error is logged and the table is returned without new rows. Any error is logged and the
		/// table is returned as filled so far.
		/// </summary>
		public DataTable Convert<T>(IList<T> sourceCollectionObjects, ImportRule impRule)
		{
			try
			{
				int maxItems =impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);

				// Must run before the columns are built and the rows converted, so the converter's
				// fields get columns and are found by name in ConvertDataRows.
				AddMappedFieldsFromConverter(impRule);


				// Columns come only from the first object's runtime type, and every later object
				// is read through those same properties.
				PropertyInfo[] props = sourceCollectionObjects[0].GetType().GetProperties();

				props = CreateDataTableStructure(_dataTable, props);

				//Add data to the table:
				int i = 1;
				foreach (T obj in sourceCollectionObjects)
				{
					if ((int)MqEventLog.CurrentLogLevel == 191)
					{
						string json = VNString.JSON_Serialize(obj);
						MqEventLog.LogInformation("Converting source object:\n" + json + "\nto a data row.",
							MqEventLog.EventLogLevel.Normal);
					}

					// The converter may reject an object; a rejected object adds no row and does
					// not count toward the limit.
					if (CustomConverter == null || CustomConverter.ValidateAddDataRow(obj))
					{
						DataRow row = _dataTable.NewRow();

						DataRow_LoadPropertyValues(row, props, obj);
						MqEventLog.LogInformation("Converted source object " + i + " to a data row.",
							MqEventLog.EventLogLevel.Normal);
						_dataTable.Rows.Add(row);
						i++;
					}

					if (i > maxItems && maxItems > 0)
					{
						MqEventLog.LogInformation("Exiting the import because there's a limit of " +  maxItems);
						break;
					}
				}
				ConvertDataRows(_dataTable, impRule);

			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

			return _dataTable;
		}

		/// <summary>
		/// Checks for a collection first, then classifies by exact runtime type; other types such
		/// as long, bool or decimal give Unknown. The value must be non-null, because GetType is
		/// called on it.
		/// </summary>
		public static PropertyValueType GetValueType(object value)
		{
			if (ObjectPropertiesCollection.IsList(value))
			{
				return PropertyValueType.CollectionType;
			}

			if (value.GetType() == typeof(DateTime))
			{
				return PropertyValueType.DateTimeType;
			}

			if (value.GetType() == typeof(int))
			{
				return PropertyValueType.IntegerType;
			}

			if (value.GetType() == typeof(string))
			{
				return PropertyValueType.StringType;
			}

			return PropertyValueType.Unknown;
		}

		/// <summary>
		/// Fills one row from an object. If the converter reports that it handled a property, that
		/// property is skipped here. Otherwise, when nesting is on and the type is neither string
		/// nor DateTime, it recurses into that type's properties with a dotted prefix but the same
		/// root object, and GetPropValue resolves the full path from the root. Leaf values are
		/// stored by kind, and Unknown kinds leave the cell unset. A null value becomes an empty
		/// string, and a property with no matching column is skipped.
		/// </summary>
		private void DataRow_LoadPropertyValues<T>(DataRow row, PropertyInfo[] props, T sourceObj, string parentName = "")
		{
			foreach (PropertyInfo prop in props)
			{
				bool hasBeenInjected = false;
				if (this.CustomConverter != null)
				{
					hasBeenInjected = this.CustomConverter.ConvertSourceValueToDataRowColumn(row, prop, sourceObj);
				}

				if (!hasBeenInjected)
				{
					//Not Injected - process normally:
					if (prop.PropertyType != typeof(string) && prop.PropertyType != typeof(DateTime) && this.ConvertPropertiesInLowerLevels)
					{
						PropertyInfo[] innerProps = prop.PropertyType.GetProperties();
						if (innerProps != null)
						{
							string propName = prop.Name;
							if (parentName != "")
							{
								propName = parentName + "." + propName;
							}

							DataRow_LoadPropertyValues(row, innerProps, sourceObj, propName);
						}
					}
					else
					{
						string propName = prop.Name;
						MqEventLog.LogInformation("Converting property " + propName + " normally.", MqEventLog.EventLogLevel.Normal);
						if (parentName != "")
						{
							propName = parentName + "." + propName;
						}

						if (this.FieldExists(row, propName))
						{
							object propValue = ObjectPropertiesCollection.GetPropValue(propName, sourceObj);

							if (propValue != null)
							{
								switch (GetValueType(propValue))
								{
									case PropertyValueType.CollectionType:
										//Get the first object in the collection:
										row[propName] = ObjectPropertiesCollection.FirstInCollection(sourceObj, prop, propValue);
										break;
									case PropertyValueType.DateTimeType:
										// ToShortDateString drops the time and formats the date by
										// the current culture.
										row[propName] = ((DateTime)propValue).ToShortDateString();
										break;
									case PropertyValueType.IntegerType:
										row[propName] = (int)propValue;
										break;
									case PropertyValueType.StringType:
										row[propName] = propValue.ToString();
										break;
									case PropertyValueType.Unknown:
										MqEventLog.LogInformation(propName + " is type unknown.", MqEventLog.EventLogLevel.FilterLowPriority);
										break;
									default:
										break;
								}
							}
							else
							{
								if (FieldExists(row, propName))
								{
									row[propName] = string.Empty;
								}
							}

							MqEventLog.LogInformation("Property " + propName + " converted to: " + VNDataRow.Get(row, propName),
								MqEventLog.EventLogLevel.Normal);
						}
						else
						{
							MqEventLog.LogInformation(propName + " does not exist in the data table.", MqEventLog.EventLogLevel.Normal);
						}
					}
				}
			}
		}

		/// <summary>
		/// Any exception from the lookup counts as not found.
		/// </summary>
		private bool FieldExists(DataRow row, string fieldName)
		{
			bool ret = false;
			try
			{
				if (row.Table.Columns.Contains(fieldName))
				{
					ret = true;
				}
			}
			catch (Exception)
			{
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Adds a string column "tSID" once, then one column per property. It recurses with a
		/// dotted prefix into types other than string and DateTime when nesting is on. In that
		/// mode, a property whose type has no public properties, such as int, gets no column at
		/// all. The converter's required field names are then added as columns; repeats at nested
		/// levels are skipped because AddColumn ignores existing names. Returns the array it was
		/// given.
		/// </summary>
		private PropertyInfo[] CreateDataTableStructure(DataTable dataTable, PropertyInfo[] props, string parentName = "")
		{
			if (props != null)
			{
				MqEventLog.LogInformation("Creating data table based on " + props.Count() + " object properties ",
					MqEventLog.EventLogLevel.Normal);

				//Add Unique ID to force versioning:
				DataColumn colTSID = new DataColumn("tSID");
				colTSID.DataType = typeof(String);
				if (!dataTable.Columns.Contains(colTSID.ColumnName))
				{
					dataTable.Columns.Add(colTSID);
				}

				foreach (PropertyInfo prop in props)
				{
					MqEventLog.LogInformation("Processing property: " + prop.Name + ", Type: " + prop.PropertyType.ToString(),
						MqEventLog.EventLogLevel.Normal);

					if (prop.PropertyType != typeof(string) && prop.PropertyType != typeof(DateTime) && this.ConvertPropertiesInLowerLevels)
					{
						PropertyInfo[] innerProps = prop.PropertyType.GetProperties();
						if (innerProps != null)
						{
							if (innerProps.Length > 0)
							{
								string propName = prop.Name;
								if (parentName != "")
								{
									propName = parentName + "." + propName;
								}

								innerProps = CreateDataTableStructure(dataTable, innerProps, propName);
							}
						}
					}
					else
					{
						string propName = prop.Name;
						if (parentName != "")
						{
							propName = parentName + "." + propName;
						}

						AddColumn(dataTable, propName);
					}
				}


				//Add mapped fields from converter:
				
				if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
				{
					foreach (MappedField mappFld in CustomConverter.RequiredMappedFields)
					{
						AddColumn(dataTable, mappFld.ExternalFieldName);
					}
				}
			}
			return props;
		}

		/// <summary>
		/// Returns false with default(T) when obj is not a T, which includes null.
		/// </summary>
		private static bool TryCast<T>(object obj, out T result)
		{
			if (obj is T)
			{
				result = (T)obj;
				return true;
			}
			result = default(T);
			return false;
		}

		/// <summary>
		/// Every column is typed string; a name already present is left untouched.
		/// </summary>
		private static void AddColumn(DataTable dataTable, string colName)
		{
			if (!dataTable.Columns.Contains(colName))
			{
				DataColumn column = new DataColumn(colName);
				MqEventLog.LogInformation("Adding " + colName + " to the data table", MqEventLog.EventLogLevel.Normal);

				//risky but acceptable compromise
				column.DataType = typeof(String);

				dataTable.Columns.Add(column);
			}

		}

		/// <summary>
		/// Runs the converter over every cell of every row, and gives the converter this rule if it
		/// has none yet. Each column's mapped field is found by matching its caption against
		/// external field names, ignoring case. The converter is called with null when no field
		/// matches. Per-column messages are collected only for the first 10 records and then logged
		/// together at the end.
		/// </summary>
		private void ConvertDataRows(DataTable records, ImportRule impRule)
		{
			try
			{
				string message = "Optional conversion of values in the data rows.";
				if (records != null)
				{
					if (this.CustomConverter != null)
					{
						message += "# Rows: " + records.Rows.Count;
						int j = 1;
						if (this.CustomConverter.ImportRule == null && impRule != null)
						{
							this.CustomConverter.ImportRule = impRule;
						}

						foreach (DataRow row in records.Rows)
						{
							MappedDataRow mappedDataRow = new MappedDataRow(impRule.MappedFields, row);

							foreach (DataColumn col in records.Columns)
							{
								MappedField mapField = impRule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
								if (mapField == null)
								{
									message += "\nNo mapped field found for data column " + col.Caption;
								}

								this.CustomConverter.ConvertMappedDataRowColumn(col, mappedDataRow, mapField);

								if (j <= 10)message += "\nProcessed column [" + col.Caption + "] of record " + j;
							}

							j++;
						}
					}
				}

				MqEventLog.LogInformation(message, MqEventLog.EventLogLevel.Normal);
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}

		}


		/// <summary>
		/// Appends each required field the rule lacks, where a match needs the same external name
		/// ignoring case and the same field ID. Because the rule's own list is changed, a second
		/// call with the same converter adds nothing new.
		/// </summary>
		private void AddMappedFieldsFromConverter(ImportRule impRule)
		{
			try
			{
				if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
				{
					foreach (MappedField mappFld in CustomConverter.RequiredMappedFields)
					{
						MappedField mapField = impRule.MappedFields.FirstOrDefault(m => m.ExternalFieldName.ToLower() == mappFld.ExternalFieldName.ToLower()
							&& m.FieldID == mappFld.FieldID);

						if (mapField == null)
						{
							impRule.MappedFields.Add(mappFld);
						}
					}

					MqEventLog.LogInformation("Added Mapped Fields required by the converter " + CustomConverter.GetType().ToString() +
						":\n" + VNString.JSON_Serialize_ForDisplay(CustomConverter.RequiredMappedFields));
				}
			}
			catch(Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}
	}
}
