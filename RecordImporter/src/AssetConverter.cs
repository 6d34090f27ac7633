/*
 * Turns source records of type S into asset records, then updates a matching stored asset or
 * creates a new one. ImportOne drives each record. SetConverterSpecificData fills fields through
 * the process converter's FillSpecificData and the rule's mapped fields. SetCommonData adds import
 * time, organization, extra values and the rule's default values. ImportAsset then looks for a
 * match by external ID, the unique field list and asset class, and sends the asset to UpdateAsset
 * or CreateAsset. Both respect the rule's import/sync mode, trim fields through
 * RemoveExcludedFieldsFromSaving, and add to the rule's counters and this object's two log
 * builders. BeforeStartImport replaces Parameters with the process's own, so the settings read
 * later come from whichever object was set last.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Base asset converter. FillSpecificData and GetPageToImport throw NotSupportedException here,
    /// so a derived converter has to supply them for records to be filled and paged.
    /// </summary>
    public class AssetConverter<S, U> : IExternalEntityConverter<S, AssetBase, U>
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _projectAssets;
        private readonly StringBuilder _logAssetsImported;
        private readonly StringBuilder _logAssetsSynced;
        /// <summary>
        /// Field IDs passed to FindExistingMatchingEntity as match keys. Set once in the
        /// constructor and never changed afterwards.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;

        public ImportRule ImpRuleDefinition { get; set; }

        public virtual int PageSize { get; set; }

        /// <summary>
        /// Extra values that SetCommonData merges into every asset when the collection holds at
        /// least one. BeforeStartImport adds integration source, source type and source name to the
        /// process converter's collection.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }

        /// <summary>
        /// Starts out holding only the sync mode. BeforeStartImport later swaps in the import
        /// process's parameters object.
        /// </summary>
        public ImportProcessParameters Parameters { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session"></param>
        /// <param name="importRule"></param>
        public AssetConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            ImpRuleDefinition = importRule;
            _session = session;
            // Only the import/sync mode is copied from the rule here. Every other parameter keeps
            // its default until BeforeStartImport replaces the object.
            Parameters = new ImportProcessParameters()
            {
                ImportNewItemsAndSync = (ImportRule.ImportNewItemsAndSyncEnum)ImpRuleDefinition.ImportNewItemsAndSync
            };
            // LoadUniqueFields reads _session.Settings, so _session must already be assigned
            // before this call.
            _uniqueFieldIDs = LoadUniqueFields();
            _projectAssets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            _logAssetsImported = new StringBuilder("Imported Assets:\n");
            _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
            AdditionalFieldValues = new FieldValueCollection(_projectAssets);
        }

        /// <summary>
        /// Returns a new list holding only the serial number field ID, which FindAsset passes on as
        /// the unique match key.
        /// </summary>
        private List<int> LoadUniqueFields()
        {
            var temp = new List<int>();
            temp.Add(Asset.DtsFields.SerialNumber.ID);
            var IDSIS = _session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.PROFILE_FIELD_IDs_SIS);
            return temp;
        }

        /// <summary>
        /// Writes the imported values onto an existing record unless the mode is ImportOnly. The
        /// outcome text builds up in message and is logged at debug level at the end. On failure it
        /// is first logged as an error and then cleared. Exceptions are logged and swallowed, so
        /// the caller never sees them.
        /// </summary>
        public void UpdateAsset(AssetBase assetToImport, DtsRecord assetToUpdate, Profiler profiler)
        {
            string message = "Updating the VZ Asset  with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag + " from an external source.";
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.ImportOnly)
                {
                    // Must run before the save, so the protected source fields are already out of
                    // AdditionalData when Update reads it.
                    PreventOverwritingTheMainSource(assetToImport, assetToUpdate);
                    SetUpdateNotes(assetToImport);
                    
                    // A blank external ID is dropped from the values, so the update does not write
                    // an empty value over the stored one.
                    if (string.IsNullOrEmpty(assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID)))
                    {
                        assetToImport.AdditionalData.Remove(Asset.DtsFields.ExternalID);
                    }

                    // Times the field removal and the save. It is stopped once the result has been
                    // recorded.
                    profiler.Start("assetToUpdate.Update");

                    // A sync never changes the asset type, because the type is removed from the
                    // values before saving.
                    assetToImport.AdditionalData.Remove(Asset.DtsFields.AssetType);
                    // OnlySaveFieldsIfEmptyInTheDB comes from Parameters, so after
                    // BeforeStartImport it is the process's setting, not the constructor's.
                    UpdatableDtsRecord.UpdateParams updateFmsParams = new UpdatableDtsRecord.UpdateParams()
                    {
                        OnlySaveFieldsIfEmptyInTheDB = Parameters.OnlySaveFieldsIfEmptyInTheDB,

                    };
                    // Trimming runs after the other removals and right before Update, so Update
                    // receives exactly the set that is left.
                    RemoveExcludedFieldsFromSaving(assetToImport.AdditionalData);
                    // Update returns true on success. In both branches it fills results, whose
                    // Message is appended to the log text.
                    if (assetToUpdate.Update(assetToImport.AdditionalData, updateFmsParams, out UpdatableDtsRecord.UpdateResults results))
                    {
                        message = message + " => was synchronized (External ID:" + GetExternalID(assetToImport) + "). " + results.Message;
                        ImpRuleDefinition.TotalSynchronized += 1;
                        // Adds one comma-separated line per synced asset: record ID, name,
                        // external ID.
                        _logAssetsSynced.Append(assetToUpdate.ID + "," + assetToImport.Name + "," + GetExternalID(assetToImport) + "\n");
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        message = message + " => Failed to synchronize (External ID:" + GetExternalID(assetToImport) + "). " + results.Message;
                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.ErrorMsg);
                        // Cleared so the closing debug log does not repeat text already logged as
                        // an error.
                        message = "";
                    }
                    profiler.Stop();

                }
                else
                {
                    message += " => Skipping updating the asset because the rule does not allow updating items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Runs on every path, including after a caught exception, and logs whatever message
            // text is left.
            ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.DebugInformation);
        }

        private void TemporaryFixAzureRemoveAssetType(AssetBase assetToImport)
        {
            try
            {// Sync will fail because of this for the time being only.
                if (ImpRuleDefinition.ImportSource == (int)ImportSource.VECDISCOVERY)
                {
                    assetToImport.AssetType = 0;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Stamps the source, rule name and rule ID as notes on the imported field values, mostly
        /// stopping after a handful.
        /// </summary>
        private void SetUpdateNotes(AssetBase assetToImport)
        {
            int i = 0;
            string logNotesToUpdate = "Imported from source: " + ImpRuleDefinition.ImportSource + "\n" + "Import Rule:" + ImpRuleDefinition.Name + ", ID:" + ImpRuleDefinition.ID;
            foreach (FieldValue fieldVal in assetToImport.AdditionalData)
            {
                fieldVal.Notes = logNotesToUpdate;
                i++;
                // Worked example: with ten values, i reaches 6 after the sixth is stamped. Unless
                // that value is the status field equal to DEPROVISIONED, the loop breaks, so
                // values seven to ten get no notes.
                if (i > 5)//No need to loop if we have enough notes
                {
                    // A status value of DEPROVISIONED keeps the loop going and writes a debug
                    // line, so the next value is stamped and checked the same way.
                    if (fieldVal.ID == Asset.DtsFields.Google_Status.ID && fieldVal.ValueS == Asset.GoogleStatus.DEPROVISIONED)
                    {// Deprovisioned google devices still get this specific message.
                        ImpRuleDefinition.Logger.LogInformation($"{logNotesToUpdate} asset {assetToImport.SerialNumber} is DEPROVISIONED ", MqEventLog.EventLogLevel.DebugInformation);
                    }
                    else
                    {
                        break;
                    }

                }
            }
        }

        /// <summary>
        /// For assets whose stored source type is VZ_ASSET, the source type, name and integration
        /// source are dropped from the update so the stored values stay.
        /// </summary>
        private void PreventOverwritingTheMainSource(AssetBase assetToImport, DtsRecord assetToUpdate)
        {
            // The stored record's source type is checked, not the imported one, so the record's
            // existing origin decides.
            if (assetToUpdate.GetFieldValueL(Asset.DtsFields.Source_Type) == (int)ImportSource.VZ_ASSET)
            {
                assetToImport.AdditionalData.Remove(Asset.DtsFields.Source_Type);
                assetToImport.AdditionalData.Remove(Asset.DtsFields.Source_Name);
                assetToImport.AdditionalData.Remove(Asset.DtsFields.IntegrationSource);
            }
        }

        /// <summary>
        /// Creates a new asset unless the mode is SyncOnly. Source type, source name and
        /// integration source are first set from the rule. A type of zero or less counts as an
        /// error and logs a link to the add page instead of creating anything.
        /// </summary>
        private void CreateAsset(AssetBase assetToImport)
        {
            string message = "Importing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.SyncOnly)
                {
                    AssetCreator assetCreator = new AssetCreator(_projectAssets);
                    int AssetType = 0;


                    // These three fields are the same ones UpdateAsset may strip through
                    // PreventOverwritingTheMainSource, so only a newly created record always
                    // receives them.
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, ImpRuleDefinition.ImportSource);

                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, ImpRuleDefinition.Name);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.IntegrationSource, ImpRuleDefinition.ID);

                
                    AssetType = assetToImport.AssetType;
                    if (AssetType > 0)
                    {
                        MqEventLog.LogInformationDebug("Starting to assetCreator:"+ assetToImport.Name);
                        RemoveExcludedFieldsFromSaving(assetToImport.AdditionalData);
                        // Returns the new record ID. Zero or less means failure, with the reason
                        // in results.Message.
                        int newNodeID = assetCreator.Create(AssetType, assetToImport.AdditionalData, out UpdatableDtsRecord.UpdateResults results);
                        if (newNodeID > 0)
                        {
                            ImpRuleDefinition.TotalAdded += 1;
                            message = message + " => Added (External ID:" + GetExternalID(assetToImport) + ")";
                            _logAssetsImported.Append(newNodeID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");

                            // Loads the new record's base fields into the session's asset
                            // collection, the same collection BeforeStartImport preloads for large
                            // runs.
                            _session.AssetCollection.Load(AssetCollection.FieldsSetEnum.Base, newNodeID);
                        }
                        else
                        {
                            ImpRuleDefinition.TotalErrors++;
                            message += $" => Failed to add (External ID:{GetExternalID(assetToImport)}. {results.Message}";
                            ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.ErrorMsg);
                            message = "";
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        // The link built from the session's public URL is placed in the error
                        // text.
                        string url = _session.PublicURL() + @"/connect/vz/15/Add?&txtPostData=886%3D3";
                        message += string.Format(" => Failed to add asset [{0}]", assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name))
                           + string.Format(" with external ID: {0} because there was no asset type specified,", assetToImport.ExternalID)
                           + string.Format(" you can create it here:{0}", url);

                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.ErrorMsg);
                        message = "";
                    }
                }
                else
                {
                    message = message + " => Skipping adding " + assetToImport.SerialNumber + ".The import rule does not allow importing new items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.DebugInformation);
        }

        /// <summary>
        /// Adds the values every asset shares. The import date and time both come from the local
        /// clock, and the organization is set only when the rule has one. Errors are logged at
        /// debug level, and the asset keeps whatever was added before the failure.
        /// </summary>
        private void SetCommonData<T, T1>(AssetBase assetToImport, IExternalEntityConverter<T, AssetBase, T1> converter, ImportRule rule)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);

                if (rule.Organization != null)
                {
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Organization, rule.Organization.ID);
                }

                // The null-conditional makes a null collection and an empty one both skip the
                // merge.
                if (converter.AdditionalFieldValues?.Count>0)
                {
                    assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
                }
                
                // The rule's default values for the asset project are added after the converter's
                // extra values.
                FieldValueCollection FieldVals = ImpRuleDefinition.GetDefaultValues(_projectAssets);
                assetToImport.AdditionalData.Add(FieldVals.List);


                ImpRuleDefinition.Logger.LogInformation("Preparing to import asset with external id: " + GetExternalID(assetToImport), MqEventLog.EventLogLevel.DebugInformation);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.DebugInformation);
            }
        }



        /// <summary>
        /// Counts each non-null source as processed, then builds, fills and imports the asset. It
        /// returns the built asset even if a later step threw, or null when assetSrc is null or
        /// construction failed.
        /// </summary>
        public AssetBase ImportOne(S assetSrc, ImportProcess<S, AssetBase, U> importProcess)
        {
            AssetBase assetToImport = null;
            MqEventLog.LogInformationDebug("Starting ImportOne"); 
            try
            {
                if (assetSrc != null)
                {
                    ImpRuleDefinition.TotalProcessed++;
                    assetToImport = new AssetBase(_projectAssets);
                    // Converter-specific and mapped fields go in first, then SetCommonData adds
                    // the shared values on top.
                    SetConverterSpecificData(assetToImport, assetSrc, importProcess, _projectAssets);
                    MqEventLog.LogInformationDebug("Processed (after) SetConverterSpecificData asset with name:" + assetToImport.Name);
                    SetCommonData(assetToImport, importProcess.Converter, ImpRuleDefinition);
                    MqEventLog.LogInformationDebug("Finish setting data for asset with name:" + assetToImport.Name);
                    ImportAsset(assetToImport, importProcess);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return assetToImport;
        }

        /// <summary>
        /// Routes a built asset. A positive asset type leads to a lookup, then an update on a match
        /// or a create otherwise. Zero or a negative type counts an error and logs a link to the
        /// add page.
        /// </summary>
        private void ImportAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            try
            {
                if (assetToImport != null)
                {
                    if (assetToImport.AssetType > 0)
                    {
                        DtsRecord foundAsset = FindAsset(assetToImport, importProcess);

                        if (foundAsset != null)
                        {
                            // Passes the process's profiler, so the update is timed on the shared
                            // profiler rather than a local one.
                            UpdateAsset(assetToImport, foundAsset, importProcess._profiler);
                        }
                        else
                        {
                            CreateAsset(assetToImport);
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        string url = _session.PublicURL() + @"/connect/vz/15/Add?&txtPostData=886%3D3";
                        string message = string.Format(" => Failed to add asset [{0}]", assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name))
                            + string.Format(" with external ID: {0} because there is no valid Asset Type specified. ", GetExternalID(assetToImport))
                            + string.Format("You can create it here:{0}", url);

                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.ErrorMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Hands the external ID, the asset's values, the unique field IDs and an asset-class
        /// filter to the process's FindExistingMatchingEntity. Returns null when nothing matches or
        /// the lookup threw. A fresh Profiler times this call alone.
        /// </summary>
        private DtsRecord FindAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            var profiler = new Profiler();
            profiler.Start("FindAsset");
            string externalID = GetExternalID(assetToImport);
            DtsRecord foundAsset = null;
            try
            {
                int assetClass = assetToImport.AssetClass;
                MqEventLog.LogInformation(
                    $"Looking for an existing asset with SID:{externalID} and Asset Class:{assetClass}",
                    MqEventLog.EventLogLevel.DebugInformation);
                // Limits candidates to records whose asset class equals the imported asset's
                // class.
                var sqlFilter = new SQLStatementBuilder();
                sqlFilter.AddEqualCondition(Asset.DtsFields.AssetClass,
                    assetClass);
                profiler.Start("FindExistingMatchingEntity");
                foundAsset = importProcess.FindExistingMatchingEntity(externalID, assetToImport.AdditionalData,
                    _uniqueFieldIDs.ToArray(), sqlFilter);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            profiler.Finish();
            return foundAsset;
        }

        /// <summary>
        /// Falls back in order: the ExternalID property, then the Excel external ID field, then the
        /// discovery external ID field. If the property is empty and the Excel field has a value,
        /// that value is returned and the third is never read. Returns null or empty when all three
        /// are blank.
        /// </summary>
        private string GetExternalID(AssetBase assetToImport)
        {
            string externalID = assetToImport.ExternalID;
            if (string.IsNullOrEmpty(externalID))
            {
                externalID = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_Excel);
            }
            if (string.IsNullOrEmpty(externalID))
            {
                externalID = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_VecDiscovery);
            }
            return externalID;
        }

        /// <summary>
        /// Runs the converter's FillSpecificData first, then applies the rule's mapped fields, so
        /// mapped values are added after the converter's. It is static and uses only its arguments.
        /// </summary>
        private static void SetConverterSpecificData<T0, T1>(AssetBase targetObject, T0 sourceObj,
            ImportProcess<T0, AssetBase, T1> importProcess, VNProject projectAssets)
        {
            try
            {
                importProcess.Converter.FillSpecificData(sourceObj, targetObject);
                SetConverterSpecificData_MappedFields(targetObject, sourceObj, importProcess, projectAssets);
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// For each enabled mapping that is valid for the asset project and whose target field
        /// exists, reads the named source property. The value is added only if it converts to
        /// something non-null and non-empty.
        /// </summary>
        private static void SetConverterSpecificData_MappedFields<T0, T1>(AssetBase targetObject, T0 sourceObj,
            ImportProcess<T0, AssetBase, T1> importProcess, VNProject projectAssets)
        {
            try
            {
                foreach (MappedField mappedFld in importProcess.RuleDefinition.MappedFields)
                {
                    if (!mappedFld.Disabled && mappedFld.IsValidForSpecificImport(projectAssets))
                    {
                        Field fld = projectAssets.Fields.GetField(mappedFld.FieldID);
                        if (fld != null)
                        {
                            object propValue = ConvertPropertyToValue(mappedFld, sourceObj);
                            string propStr = MqCenUtils.IfNull(propValue);
                            // ConvertPropertyToValue turns a missing property or an error into an
                            // empty string, so these cases never add a value.
                            if (propValue != null && propStr != "")
                            {
                                // For a choice field, a value missing from the choice list is
                                // written to the choice table only when the mapping allows it. The
                                // value is added to the asset either way.
                                if (!string.IsNullOrEmpty(fld.ChoiceTable) &&
                                    !fld.ChoiceValues.ValueExistsWithName(propStr) && mappedFld.CreateChoiceValIfMissing)
                                {
                                    // If the choice doesnt exist and flag CreateChoiceValIfMissing is true
                                    fld.ChoiceValues.AddChoiceToDB(propStr);
                                }

                                // Adds the converted object rather than propStr, so dates arrive
                                // as short date strings and integers as int.
                                targetObject.AdditionalData.Add(fld, propValue);
                                importProcess.RuleDefinition.Logger.LogInformation(
                                    "Saving the additional field " + fld.Caption +
                                    " from the mapped fields with the value:" + propStr,
                                    MqEventLog.EventLogLevel.DebugInformation);
                            }
                        }
                    }
                }
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the source property named by the mapping and normalizes it. A DateTime becomes a
        /// short date string in the current culture, and a string goes through ToString. Unknown
        /// types are logged and passed through unchanged. Null or any exception yields an empty
        /// string.
        /// </summary>
        private static object ConvertPropertyToValue(MappedField mappedFld, object srcObject)
        {
            try
            {
                object propValue = ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);
                if (propValue != null)
                {
                    // Convert the value to a major .net type
                    switch (ImportToDataTableConverter.GetValueType(propValue))
                    {
                        case PropertyValueType.DateTimeType:
                            propValue = ((DateTime)propValue).ToShortDateString();
                            break;
                        case PropertyValueType.IntegerType:
                            // This cast unboxes, so it succeeds only when the boxed value is
                            // exactly an int. Anything else throws, and the catch returns an empty
                            // string.
                            propValue = (int)propValue;
                            break;
                        case PropertyValueType.StringType:
                            propValue = propValue.ToString();
                            break;
                        case PropertyValueType.Unknown:
                            MqEventLog.LogInformation(mappedFld.ExternalFieldName + " is of a type unknown.", MqEventLog.EventLogLevel.DebugError);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    propValue = string.Empty;
                }
                return propValue;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Preloads serial numbers and external IDs of all assets when the estimate is large: 499
        /// skips the preload, 500 triggers it. It then adds source fields from the process's rule
        /// to the converter's extra values and adopts the process's parameters. Always returns
        /// true.
        /// </summary>
        public virtual bool BeforeStartImport(ImportProcess<S, AssetBase, U> importProcess)
        {
            if (importProcess.Parameters.EstimatedTotalToProcess >= 500)
            {
                _session.AssetCollection.LoadAllWith_SN_ExtID();
            }

            var _defaultValues = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.Assets)); //this is the definition
            _defaultValues.Add(Asset.DtsFields.IntegrationSource, importProcess.RuleDefinition.ID);
            _defaultValues.Add(Asset.DtsFields.Source_Type, importProcess.RuleDefinition.ImportSource);
            _defaultValues.Add(Asset.DtsFields.Source_Name, importProcess.RuleDefinition.Name);

            // The fields go on the process's converter, so SetCommonData writes them on every
            // asset that converter handles.
            importProcess.Converter.AdditionalFieldValues.Add(_defaultValues);

            // From here on, UpdateAsset, CreateAsset and RemoveExcludedFieldsFromSaving read the
            // process's settings, including the sync mode.
            Parameters = importProcess.Parameters;
            return true;
        }

        /// <summary>
        /// SetConverterSpecificData calls this on the process's converter, so that converter must
        /// override it or each record fails in the catch.
        /// </summary>
        public virtual bool FillSpecificData(S sourceObj, AssetBase targetObject)
        {
            throw new NotSupportedException();
        }

        public virtual bool ValidateAdd(S sourceObj, ImportProcess<S, AssetBase, U> importProcess)
        {
            return true;
        }

        /// <summary>
        /// Returns the ID of the asset ExternalID field unless a derived converter overrides it.
        /// </summary>
        public virtual int GetExternalIDField()
        {
            return Asset.DtsFields.ExternalID.ID;
        }

        public virtual bool AfterPageImport(object param1, ref U param2)
        {
            return true;
        }

        /// <summary>
        /// The source side yields an empty common ID here, while the target side below uses the
        /// serial number.
        /// </summary>
        public virtual string GetCommonID(S sourceEntity)
        {
            return "";
        }

        public string GetCommonID(AssetBase targetEntity)
        {
            return targetEntity.SerialNumber;
        }

        public virtual bool GetPageToImport(object param1, ref U param2,
            ref IList<S> nextPageToImport)
        {
            throw new NotSupportedException();
        }

        public void AfterFinishImport(ImportProcess<S, AssetBase, U> importProcess)
        {
        }

        /// <summary>
        /// Works in one of two modes. With an allow list in OnlyImportTheseFields, every field not
        /// on it is removed; for example, list {10, 20} and values for 10, 20 and 30 leaves 10 and
        /// 20. Without a list, the rule's asset fields-to-remove are dropped.
        /// </summary>
        private void RemoveExcludedFieldsFromSaving(FieldValueCollection fieldsToSave)
        {
            try
            {
                if (Parameters.OnlyImportTheseFields != null)
                {
                    var listFieldIDs = Parameters.OnlyImportTheseFields; ;
                    // ToList copies the IDs first, so removing from fieldsToSave does not alter
                    // the sequence being looped over.
                    foreach (int fieldid in fieldsToSave.IDs().ToList())
                    {
                        if (!listFieldIDs.Contains(fieldid))
                        {
                            fieldsToSave.Remove(fieldid);
                        }
                    }
                }
                else
                {
                    foreach (var field in ImpRuleDefinition.GetAssetFieldsToRemove())
                    {
                        fieldsToSave.Remove(field.ID);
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
