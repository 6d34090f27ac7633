/*
 * Holds the extra field names, output folder and output file name for a data conversion.
 */
using System.Collections.Generic;


using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
	public class ExtDataConversionParams
	{
		public IList<string> AdditionalFields { get; set; }
		public string OutputFolderPath { get; set; }
		public string OutputFileName { get; set; }
	}
}
