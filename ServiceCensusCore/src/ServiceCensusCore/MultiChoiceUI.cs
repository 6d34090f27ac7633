/*
 * Renders one toggle slider per available value as HTML, filling a template file from the web
 * templates folder. A slider is drawn checked when its value's ID, compared as a string, appears
 * in the selected IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore
{
	public class MultiChoiceUI
	{
		string _sliderTemplate = "";

		public MultiChoiceUI()
		{

		}

		public string GetHTML(List<FieldSimple> allValues, List<string> selectedValueIDs, string type)
		{
			string html = "";
			foreach (var val in allValues)
			{
				bool on = selectedValueIDs.Exists(x => x == val.ID.ToString());
				html += GetSliderHTML(val, type, on);
			}
			return html;
		}


		private string GetSliderHTML(FieldSimple fld, string type, bool isOn)
		{
			// The template is read from disk once per instance and reused for every later slider.
			if (_sliderTemplate == "")
			{
				string path = Path.Combine(VIZORInstallationPaths.WebTemplatesFolder(), "View", "Misc", "SliderFld.htmpl");
				_sliderTemplate = File.ReadAllText(path);
			}

			string s = _sliderTemplate;
			string chk = "";
			if (isOn) chk = " checked";
			s = s.Replace("%1", type);
			s = s.Replace("%2", fld.ID.ToString());
			s = s.Replace("%3", fld.Caption);
			s = s.Replace("%4", chk);

			return s;
		}


	}
}
