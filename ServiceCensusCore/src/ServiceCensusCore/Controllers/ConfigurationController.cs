/*
 * Exposes the add-assets configuration as JSON, as HTML multi-choice pickers, and as a save
 * target. Reads go through the Configurations project and AddAssetConfig.Load. Save writes to the
 * record in the ConfigurationItems project whose record ID equals the view-type number. Only the
 * AddAssets view type is handled; any other id is logged as unsupported and yields an empty string
 * or a false result. The unique-field picker only offers fields that are among the selected
 * possible fields.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class ConfigurationController : Controller
    {
        /// <summary>
        /// Gets the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>System.String.</returns>
        [HttpGet]
        public string Get(int id)
        {
            string ret = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Configurations);
                // The route id is compared with the AddAssets view-type value, so it names a view
                // type, not a record.
                if (id == (int)VNView.ViewType.AddAssets)
                {
                    // Serializes the whole loaded settings object as it stands.
                    AddAssetConfig config = new AddAssetConfig(proj.Session);
                    config.Load();
                    ret = VNString.JSON_Serialize(config.Settings);
                }
                else
                {
                    MqEventLog.LogWarning("ID " + id + " is not a supported ID for getting.");
                }
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Gets the UI for the specified identifier. Add Asset Viewis 32.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>System.String.</returns>
        [HttpGet]
        public string GetSettingsUI(int id, string type, string selPossFlds, string selUniqFlds)
        {
            string ret = "";
            try
            {
                MqEventLog.LogInformation("GetSettingsUI " + id + ", type=" + type + ", selPossFlds=" + selPossFlds + ", selUniqFlds=" + selUniqFlds);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Configurations);
                if (id == (int)VNView.ViewType.AddAssets)
                {
                    AddAssetConfig config = new AddAssetConfig(proj.Session);
                    config.Load();
                    // Comma-separated selections from the query string take precedence over the
                    // saved settings, so the client can redraw the pickers with unsaved choices.
                    ret = GetMCFieldUI_AddAssets(config.Settings, type, selPossFlds, selUniqFlds);
                }
                else
                {
                    MqEventLog.LogWarning("ID " + id + " is not a supported ID for getting.");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Gets the HTML for the settings UI.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="type"></param>
        /// <param name="selPossFlds"></param>
        /// <param name="selUniqFlds"></param>
        /// <returns></returns>
        private string GetMCFieldUI_AddAssets(AddAssetSettings settings, string type, string selPossFlds, string selUniqFlds)
        {
            string html = "";
           
            List<string> selectedPossIDs;
            MultiChoiceUI multiChoiceUI = new MultiChoiceUI();

            // Split does not trim, so "3, 7" yields " 7", which will not equal an ID of 7. When
            // nothing is passed, the saved selected possible fields supply the IDs.
            if (!string.IsNullOrEmpty(selPossFlds))
            {
                selectedPossIDs = selPossFlds.Split(',').ToList();
            }
            else
            {
                selectedPossIDs = new List<string>();
                foreach(FieldSimple fld in settings.SelectedPossibleFields)
                {
                    selectedPossIDs.Add(fld.ID.ToString());
                }
            }
            
            // Type "1" renders every possible field with the selection marked, and type "2"
            // renders the unique-field picker. Any other value returns an empty string.
            if (type == "1")
            {
                html = multiChoiceUI.GetHTML(settings.AllPossibleFields, selectedPossIDs, type);
            }
            else if (type == "2")
            {
                // Unique fields are a subset of possible fields, so only send the ones that are there.
                List<RequestEntities.FieldSimple> uniqueFlds = new List<FieldSimple>();
                // Example: with selected possible IDs "3" and "7" and candidate unique fields 3
                // and 5, only field 3 is offered, because a unique field must also be a selected
                // possible field.
                foreach (FieldSimple fld in settings.AllPossibleUniqueFields)
                {
                    if(selectedPossIDs.Exists(x => x == fld.ID.ToString()))
                    {
                        uniqueFlds.Add(fld);
                    }
                }

                List<string> selectedUniqueIDs;
                // Same override rule as for the possible fields: passed IDs win, otherwise the
                // saved unique selection is used. The selected IDs are not filtered against
                // uniqueFlds here.
                if (!string.IsNullOrEmpty(selUniqFlds))
                {
                    selectedUniqueIDs = selUniqFlds.Split(',').ToList();
                }
                else
                {
                    selectedUniqueIDs = new List<string>();
                    foreach (FieldSimple fld in settings.SelectedUniqueFields)
                    {
                        selectedUniqueIDs.Add(fld.ID.ToString());
                    }
                }

                html = multiChoiceUI.GetHTML(uniqueFlds, selectedUniqueIDs, type);
            }
            return html;

        }

        /// <summary>
        /// Saves the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="request">The request.</param>
        /// <returns>MqUtilsNET.OperationResult&lt;System.String&gt;.</returns>
        [HttpPost]
        public OperationResult<string> Save(int id, AddAssetSettings request)
        {
            OperationResult<string> ret = new OperationResult<string>();
            try
            {
                bool goodConversion = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                var proj = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems);
                // The record ID is the same number as the view type, so saving the AddAssets
                // settings updates that one configuration record.
                var rec = proj.Records.GetRecord(id, false);
                var fldVals = rec.FieldValuesToSave();
                if (id == (int)VNView.ViewType.AddAssets)
                {
                    goodConversion = ConvertAddAssetSettings(request, ref fldVals);
                }
                else
                {
                    MqEventLog.LogWarning("ID " + id + " is not a supported ID for saving.");
                }

                // Unsupported ids and failed conversions leave the record untouched and report
                // Result false without error codes.
                if(goodConversion)
                {
                    MqEventLog.LogInformation("Saving setting " + id + " with " + fldVals.ToStringIDs(false));
                    rec.Update(fldVals);
                }

                ret.Result = goodConversion;
                // Reached only when nothing threw; on an exception the web-session request is not
                // ended here.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                ret.Result = false;
                // The exception message goes back to the caller inside the error codes.
                ret.ErrorCodes = MqException.CreateErrorCodes(ErrorId.GeneralException, e.Message);
            }
            return ret;
        }

        /// <summary>
        /// Converts the add asset settings and puts them into the field value collection.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="fldVals"></param>
        /// <returns></returns>
        private bool ConvertAddAssetSettings(AddAssetSettings request, ref FieldValueCollection fldVals)
        {
            // Stores field captions, not IDs, as multi-choice values. A null selection list
            // becomes an empty value, which replaces that setting on save. Returns false only when
            // building or adding the values throws.
            bool ret = false;
            try
            {
                MultiChoiceValues valsPossible = new MultiChoiceValues();
                if (request.SelectedPossibleFields != null)
                {
                    foreach (FieldSimple fld in request.SelectedPossibleFields)
                    {
                        valsPossible.Values.Add(fld.Caption);
                    }
                }

                MultiChoiceValues valsUnique = new MultiChoiceValues();
                if (request.SelectedUniqueFields != null)
                {
                    foreach (FieldSimple fld in request.SelectedUniqueFields)
                    {
                        valsUnique.Values.Add(fld.Caption);
                    }
                }

                fldVals.Add(ConfigurationItem.DtsFields.AddAssetsFields, valsPossible.GetValue(), "");
                fldVals.Add(ConfigurationItem.DtsFields.AddAssetsUniqueFields, valsUnique.GetValue(), "");
                ret = true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }
    }
}
