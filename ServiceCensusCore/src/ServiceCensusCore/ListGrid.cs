/*
 * Builds the XML a client-side data grid loads from a list. GetXMLList fetches the list's
 * DataTable, GetColumnsSchema writes a head block describing each column, and GetXMLData writes
 * one row element per table row. The column order is fixed: a record id column first, then each
 * layout column, then a link column when AddRecordURL is set, and the header and every row must
 * keep that same order. Errors are logged and produce partial or empty text instead of throwing.
 */
using System;
using System.Data;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace ServiceCensusCore
{
	public class ListGrid
	{
		private VNProject _project;
		/// <summary>
		/// Caption of the project's ID field, read once in the constructor; each row's record id is
		/// looked up by this column name.
		/// </summary>
		private string _fieldIDCaption;
		const string COL_ID_REC_ID = "RECID";
		const string COL_ID_URL_LINK = "LINK";
		public ListGrid(VNProject project)
		{
			this._project = project;
			this._fieldIDCaption = project.GetIDField().Caption;
		}

		/// <summary>
		/// Returns an empty string, after logging, if fetching the table or building the XML
		/// throws.
		/// </summary>
		public string GetXMLList(DataListInfo listInfo)
		{
			string s = "";
			try
			{
				DataTable dt = listInfo.GetDataTable(false);
				s = GetXMLData(dt, GetColumnsSchema(listInfo), listInfo);
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
			return s;
		}


		public string GetXMLData(DataTable table, string columnsSchema, DataListInfo listInfo)
		{
			StringBuilder sb = new StringBuilder();
			if (table != null)
			{
				sb.AppendLine("<rows>");
				if (!String.IsNullOrEmpty(columnsSchema))
				{
					sb.AppendLine(columnsSchema);
				}
				try
				{

					foreach (DataRow row in table.Rows)
					{
						// The record id serves as the row element's id and also fills the first
						// cell, which matches the RECID header column.
						int row_vzid = row.GetL(_fieldIDCaption);
						int clsID = 0;
						sb.AppendFormat("<row id='{0}'>\n", row_vzid);

						int iCol = 0;
						sb.AppendFormat("<cell>{0}</cell>\n", row_vzid);
						foreach (DataColumn col in row.Table.Columns)
						{

							sb.AppendFormat("<cell>{0}</cell>\n", row.Get(col.ColumnName).EncodeXMLValueForDataGrid());

							// For asset projects, the first column whose layout field is the asset
							// class ID supplies the class id for the record link. Indexing
							// Layout.Columns by iCol assumes the table's columns line up
							// one-to-one with the layout columns.
							if (clsID == 0 && _project.TemplateID == VNProject.ProjTemplate.Assets &&
								 listInfo.Layout.Columns[iCol].FieldID == MqCenCore.Asset.DtsFields.Asset_Class_ID.ID)
							{
								clsID = row.GetL(col.ColumnName);
							}

							iCol++;
						}

						// The link cell goes last, matching the LINK header column; clsID stays 0
						// when no class column was found.
						if (listInfo.AddRecordURL)
						{
							string url = WebViewURL.GetBaseURLLink(_project.ID, 0, row_vzid, clsID);
							sb.AppendFormat("<cell>{0}</cell>\n", url);
						}

						sb.AppendLine("</row>");

					}

				}
				catch (Exception e)
				{
					// A failure part-way through is logged and the closing tag is still written,
					// so the output can hold fewer rows than the count logged below.
					MqEventLog.LogError(e);
				}

				sb.AppendLine("</rows>");

				MqEventLog.LogInformation("List created has " + table.Rows.Count + " rows. Table:" + table.TableName);

			}
			return sb.ToString();
		}


		public string GetColumnsSchema(DataListInfo listInfo)
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				sb.AppendLine("<head>");
				//do the id column
				sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", COL_ID_REC_ID, ListLayoutColumn.AlignEnum.left, 0, SortTypes.INT, COL_ID_REC_ID);
				foreach (ListLayoutColumn col in listInfo.Layout.Columns)
				{
					sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", col.Title, col.Align, col.Width, GetColumnSort(col), col.FieldID);
				}
				if (listInfo.AddRecordURL)
				{
					sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", COL_ID_URL_LINK, ListLayoutColumn.AlignEnum.left, 0, SortTypes.STRING, COL_ID_URL_LINK);
				}

				sb.AppendLine("<settings><colwidth>%</colwidth></settings>");
				sb.AppendLine("</head>");
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Maps the field behind a layout column to a grid sort type. Number, numeric and record-id
		/// fields sort as int and the three date types as date; every other type, including a field
		/// id the project doesn't know, sorts as str.
		/// </summary>
		private string GetColumnSort(ListLayoutColumn col)
		{
			string s = SortTypes.STRING;

			Field fld = _project.Fields.GetField(col.FieldID);

			if (fld != null)
			{
				switch (fld.DataType)
				{
					case CyneZo.DataType.Number:
					case CyneZo.DataType.Numeric:
					case CyneZo.DataType.RecordsID:
						s = SortTypes.INT;
						break;
					case CyneZo.DataType.Date:
                    case CyneZo.DataType.DateTimeUTC:
                    case CyneZo.DataType.FileTimeUTCLowResAsDate:
						s = SortTypes.DATE;
                        break;

				}
			}
			return s;
		}

		class SortTypes
		{
			public const string STRING = "str";
			public const string INT = "int";
			public const string DATE = "date";
			public const string NA = "na";
		}
	}


}
