/*
 * Turns spreadsheet rows into asset records for an import process that calls this converter's
 * hooks in turn. BeforeStartImport switches off the generic mappings for asset type, name and
 * allocated person, and adds a DisableAutomations value to every record. FillSpecificData then
 * resolves those values itself for each row, along with the location fields, by looking them up in
 * the session. AfterPageImport switches the type and name mappings back on. One match cache lives
 * as long as the converter, so asset-type lookups are shared across all rows and pages.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;


namespace RecordImporter
{
    /// <summary>
    /// Converter for asset records imported from an Excel file.
    /// </summary>
    public class ExcelAssetsDataConverter : AssetConverter<DataRow, List<DataRow>>

    {
        /// <summary>
        /// Asset project taken from the session's AssetTeacherDevice template. Field definitions,
        /// the session, user accounts and locations are all reached through it.
        /// </summary>
        private readonly VNProject _project;
        /// <summary>
        /// Maps a column name and its raw cell text to an asset type ID string. It persists across
        /// rows, so a type name is looked up in the project only the first time it resolves.
        /// </summary>
        private DataConverterMatchCache _matchCache = new DataConverterMatchCache();
        public ExcelAssetsDataConverter(MqCensusSessionCore session, ImportRule importRule) : base(session, importRule)
        {
            _project = session.Projects.Get(MqCenCore.VNProject.ProjTemplate.AssetTeacherDevice);
        }

        public override bool AfterPageImport(object param1, ref List<DataRow> param2)
        {
            // Only the type and name mappings are re-enabled here. The allocated-to-person mapping
            // disabled in BeforeStartImport stays disabled.
            var assetTypeMF = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == Asset.DtsFields.AssetType.ID);
            if(assetTypeMF!=null)
                assetTypeMF.Disabled = false;
            var assetNameMF = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == Asset.DtsFields.Name.ID);
            if (assetNameMF != null)
                assetNameMF.Disabled = false;
            return false;

        }

        public override bool BeforeStartImport(ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            try
            {


                // The base setup runs first. The three mappings are then disabled so the generic
                // field copy skips them and FillSpecificData's own resolution is used instead.
                base.BeforeStartImport(importProcess);
                DisableMappedFields(Asset.DtsFields.AssetType);
                DisableMappedFields(Asset.DtsFields.Name);
                DisableMappedFields(Asset.DtsFields.Allocated_To_Person);

                // Each automation is stored as the text of its integer enum value. The values are
                // joined with ";" into one field value, for example three codes become "a;b;c".
                var whichAutomationsToDisable = new[]
                {
                    ((int) Asset.DisableAutomation.CharacterReplace).ToString(),
                    ((int) Asset.DisableAutomation.Validation).ToString(),
                    ((int) Asset.DisableAutomation.NameChange).ToString()
                };

                var setFieldValues = new FieldValueCollection(_project)
                {
                    {Asset.DtsFields.DisableAutomations, string.Join(";", whichAutomationsToDisable)}
                };
                // These values are added to the converter's AdditionalFieldValues, alongside each
                // row's mapped data.
                importProcess.Converter.AdditionalFieldValues.Add(setFieldValues);

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                // An exception is logged, but true is still returned, so the import goes ahead
                // without the disabled mappings or the added values.
                return true;
            }

        }

        public override bool FillSpecificData(DataRow sourceObj, AssetBase targetObject)
        {
            bool success = true;

            try
            {
                if (sourceObj != null)
                {
                                    
                    // Wraps the raw row with the rule's mappings so values can be read by asset
                    // field rather than by column name.
                    var sourceAssetRow = new MappedDataRow(ImpRuleDefinition.MappedFields, sourceObj);
                    

                    //if we found the right asset then
                    if (sourceAssetRow != null)
                    {
                        // The external ID is the value of the rule's unique fields. It is also the
                        // fallback for the name when the mapped name is empty.
                        string externalID = sourceAssetRow.VNDataRow.Get(ImpRuleDefinition.UniqueFields);

                        ImpRuleDefinition.Logger.LogInformation($"Importing the asset with External ID:{externalID}");

                        targetObject.AdditionalData.Add(Asset.DtsFields.ExternalID_Excel, externalID);
                        targetObject.Name = sourceAssetRow.Get(Asset.DtsFields.Name);
                        if (string.IsNullOrEmpty(targetObject.Name))
                        {
                            targetObject.Name = sourceAssetRow.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                        }
                        // Copies all mapped columns into AdditionalData. Mappings disabled in
                        // BeforeStartImport are not applied here; they are set by the calls below.
                        targetObject.AdditionalData.Load(sourceAssetRow.VNDataRow, ImpRuleDefinition.MappedFields);

                    }
                    else
                        MqEventLog.LogWarning("No sourceAssetRow");

                    // Type and person lookups run before SetName, and SetName before SetLocation.
                    // SetName's fallback to the "Name" column only fires if both the mapped name
                    // and the external ID were empty.
                    SetAssetType(sourceObj, targetObject);
                    SetAllocatedPerson(sourceObj, targetObject);
                    SetName(sourceObj, targetObject);
                    SetLocation(sourceObj, targetObject);


                }


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
            }

            // The result is true even when an exception was caught and logged above.
            return success;
        }

        public override string GetCommonID(DataRow sourceEntity)
        {

            // Three columns may hold the serial number: the serial field's GID, then its caption,
            // then its name. The first non-empty one wins. For example, if the GID column is blank
            // and the "caption" column has a value, that value is returned.
            Field serialFld = _project.Fields.GetField(Asset.DtsFields.SerialNumber);
            var matchValue = sourceEntity.Get(serialFld.GID);

            if (string.IsNullOrEmpty(matchValue))
                matchValue = sourceEntity.Get(serialFld.Caption);
            if (string.IsNullOrEmpty(matchValue))
                matchValue = sourceEntity.Get(serialFld.Name);

            MqEventLog.LogInformationDebug($"GetCommonID returned:{matchValue}");
            return matchValue;


        }

        public override int GetExternalIDField()
        {
            // Rows are matched to existing assets through this Excel external ID field, which
            // FillSpecificData fills from the unique fields.
            return Asset.DtsFields.ExternalID_Excel.ID;
        }

        public override bool GetPageToImport(object param1, ref List<DataRow> param2, ref IList<DataRow> nextPageToImport)
        {
            bool success = false;

            try
            {
                // The whole list is handed over as a single page. Success depends only on the list
                // not being null.
                nextPageToImport = param2;
                if (nextPageToImport != null)
                    success = true;

                return success;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                return success;
            }
        }

        public void LoadAdditionalMappings(DataTable records, VNProject projectAssets, ImportRule rule)
        {
            // Delegates to ExcelDataConverter. For each column with no mapping (names compared
            // case-insensitively), it logs a warning and asks the importer to auto-map a field
            // with the same name.
            var converter = new ExcelDataConverter();
            converter.LoadAdditionalMappings(records, projectAssets, rule);
        }

        public override bool ValidateAdd(DataRow objectToAdd, ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            // Every row is accepted. No per-row check runs before an add.
            return true;
        }

        private void DisableMappedFields(DeclaredDtsField assetMPField)
        {
            try
            {
                // If several mappings target the same field, only the first is disabled.
                var mpFields = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == assetMPField.ID);
                if (mpFields != null)
                {
                    var typeMapping = mpFields.FirstOrDefault();
                    if (typeMapping != null)
                    {
                        typeMapping.Disabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetAllocatedPerson(DataRow record, AssetBase targetObject)
        {
            // Reads the raw cell by the mapping's external column name, because this mapping was
            // disabled for the generic copy.
            var apMapField = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
            if (apMapField != null)
            {
                if (VNDataRow.ColumnExists(record, apMapField.ExternalFieldName))
                {
                    MqEventLog.LogInformation(
                            $"ExcelAssetsDataConverter.ConvertAll Before convert, allocated to person value = {MqCenUtils.IfNull(record[apMapField.ExternalFieldName])}");

                    var dsCode = record.Get(apMapField.ExternalFieldName);
                    // Empty text and the None macro, given as either its name or its ID text,
                    // leave AllocatedToPerson unchanged.
                    if (dsCode != "" && dsCode != UserMacros.None.Name)
                    {
                        if (dsCode != UserMacros.None.ID.ToString())
                        {
                            var iCode = 0;
                            int.TryParse(dsCode, out iCode);
                            // A lookup runs when the text parses to a positive integer, as in
                            // "42", or when it is not numeric, as in a person's name. Numeric text
                            // that parses to zero or less is ignored.
                            if (iCode > 0 || !MqCenUtils.IsNumeric(dsCode))  // it was a string name instead
                            {
                                //find a DestinationUser with the same name
                                UserAccount frDstUser = _project.Session.UserAccounts.FirstWithAnyKey(dsCode);
                                if (frDstUser != null)
                                {
                                    try
                                    {
                                        targetObject.AllocatedToPerson = frDstUser.ID;
                                    }
                                    catch (Exception ex)
                                    {
                                        MqEventLog.LogError(ex);
                                    }
                                }
                                else
                                {
                                    // An unmatched person is recorded in the rule's own log rather
                                    // than raised as an error, so the row still imports without an
                                    // allocated person.
                                    ImpRuleDefinition.Logger.LogInformation($"No valid user was found when mapping from the source file data in {apMapField.ExternalFieldName}");
                                }

                            }
                        }

                    }

                    MqEventLog.LogInformation(
                            $"ExcelAssetsDataConverter.ConvertAll, After convert, allocated to person value = {MqCenUtils.IfNull(record[apMapField.ExternalFieldName])}");

                }


            }
        }

        private void SetAssetType(DataRow record, AssetBase targetObject)
        {

            var typeMapField = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == Asset.DtsFields.AssetType.ID).FirstOrDefault();
            if (typeMapField != null)
            {
                if (VNDataRow.ColumnExists(record, typeMapField.ExternalFieldName))
                {
                    MqEventLog.LogInformation($"ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = {MqCenUtils.IfNull(record[typeMapField.ExternalFieldName])}");
                    // val starts as the cell text. A cache hit replaces it with the cached type ID
                    // string through the ref argument.
                    string val = VNDataRow.Get(record, typeMapField.ExternalFieldName);

                    if (!string.IsNullOrEmpty(val))
                    {
                        string originalValue = val;
                        // Example: the first row with "Laptop" misses the cache, and the project
                        // lookup returns ID 7, which is cached as "7". A later "Laptop" row hits
                        // the cache and sets AssetType from "7" without a lookup. Text that fails
                        // to resolve is not cached, so it is looked up again on each row.
                        if (!_matchCache.LookupMatch(typeMapField.ExternalFieldName, originalValue, ref val))
                        {
                            // Look for a matching Ext Id
                            var assetType = new AssetTypeCollection(_project).Get(val);
                            if (assetType != null)
                            {
                                targetObject.AssetType = assetType.ID;
                                // Create a match for the original name with the same ID
                                _matchCache.AddMatch(typeMapField.ExternalFieldName, originalValue, assetType.ID.ToString());
                            }
                        }
                        else
                        {
                            targetObject.AssetType = MqCenUtils.IfNullL(val);
                        }
                    }
                    // The check runs even when the cell was empty. Any row left without a valid
                    // type gets an error entry in the rule's log naming its asset and external ID.
                    if (targetObject.AssetType == 0 || targetObject.AssetType == ChoiceTable.ID_NotFound)
                    {
                        string msg = $" => Failed to add asset [{targetObject.AdditionalData.GetValueS(Asset.DtsFields.Name)}] with external ID: {targetObject.AdditionalData.GetValueS(GetExternalIDField())} because there was no valid Asset Type specified: {val}";
                        ImpRuleDefinition.Logger.LogInformation(msg, MqEventLog.EventLogLevel.Error);
                    }

                    MqEventLog.LogInformation($"ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = {MqCenUtils.IfNull(record[typeMapField.ExternalFieldName])}");

                }

            }
        }

        private void SetLocation(DataRow record, AssetBase targetObject)
        {
            try
            {
                // Each resolved field overwrites targetObject.Location, so the last one to resolve
                // wins. The cart container field runs last, then the school field (only in the
                // Parks edition), then the general location field.
                Field locFld = _project.Fields.GetField(Asset.DtsFields.Location);
                SetLocationField(record, targetObject, locFld);
                if (_project.Session.Edition.Edition==MqCenCore.VIZOREdition.EditionEnum.Parks)
                    SetLocationField(record, targetObject, _project.Fields.GetField(Asset.DtsFields.School));
                SetLocationField(record, targetObject, _project.Fields.GetField(Asset.DtsFields.CartContainer));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetLocationField(DataRow record, AssetBase targetObject, Field locFld)
        {
            try
            {
                if (record != null && locFld != null)
                {

                    var locMapField = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == locFld.ID);
                    if (locMapField != null)
                    {
                        if (VNDataRow.ColumnExists(record, locMapField.ExternalFieldName))
                        {
                            // columnFound is only used in the log line below.
                            string location = VNDataRow.Get(record, locMapField.ExternalFieldName, out bool columnFound);
                            MqEventLog.LogInformation($"ExcelAssetsDataConverter.ConvertAll Before convert, loc value = {location} {$" ;Column {columnFound}"}");

                            if (!string.IsNullOrWhiteSpace(location))
                            {
                                var locations = _project.Session.Locations;
                                // All locations are loaded before each search so the name, alias
                                // and best-match lookups below see the full set.
                                locations.LoadAll();
                                MqEventLog.LogInformation($"Looking by name for {location}");
                                var vnLoc = locations.FirstWithAnyKey(location);    //check for match looking by name
                                if (vnLoc == null)
                                {
                                    MqEventLog.LogInformation($"Looking by alias for {location}");
                                    // Check for match looking by alias name
                                    vnLoc = locations.FindMatchOrCreateInLevel(location, null, locFld,false);
                                }
                                //check if there's a cart with the name provided
                                if (vnLoc == null && locFld.ID == Asset.DtsFields.CartContainer.ID)
                                {
                                    // Only for the cart container field: a cart whose name matches
                                    // the text exactly supplies its own location.
                                    var cart = new ComputerCartCollection(_project.Session).ComputerCarts.FirstOrDefault(c => c.Name == location);
                                    if (cart != null)
                                        vnLoc = new VNLocation(_project.Session, cart.Location);
                                }
                                if (vnLoc == null)
                                {
                                    // The last resort parses the text as a structured location and
                                    // asks for the best match against the mapped field.
                                    var pLoc = LocationBase.ParseLocation(location);
                                    var fld = _project.Fields.GetField(locMapField.FieldID);
                                    vnLoc = locations.FindBestMatchFromExternalLocation(pLoc, fld);
                                }
                                if (vnLoc != null)
                                {
                                    location = vnLoc.ID.ToString();
                                    if (record.Table.Columns.Contains(locMapField.ExternalFieldName))
                                        record[locMapField.ExternalFieldName] = location;
                                    targetObject.Location = vnLoc.ID;

                                    // AdditionalData is updated only when this field is already
                                    // present there, for example from the earlier mapped-data
                                    // load. An absent field is not added.
                                    if (targetObject.AdditionalData.Exists(locFld,  out _))
                                    {
                                        targetObject.AdditionalData.Add(locFld, vnLoc.ID);
                                    }
                                }

                                MqEventLog.LogInformation($"ExcelAssetsDataConverter.ConvertAll, After convert, loc value = {MqCenUtils.IfNull(vnLoc?.ID)} {$" name:{vnLoc?.Name}"}");
                            }

                        }

                    }
                    else
                    {
                        // A field with no mapping is reported by name when it has one, otherwise
                        // by its ID.
                        if (!string.IsNullOrWhiteSpace(locFld.Name))
                            MqEventLog.LogWarning($"Couldn't find the MappedField:{locFld.Name}");
                        else
                            MqEventLog.LogWarning($"Couldn't find MappedField:{locFld.ID}");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }


        private void SetName(DataRow sourceObj, AssetBase targetObject)
        {
            try
            {
                if (string.IsNullOrEmpty(targetObject.Name))
                    targetObject.Name = sourceObj["Name"].ToString();
                targetObject.AdditionalData.Add(Asset.DtsFields.Name, targetObject.Name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
            }
        }

        private void SetStatus(DataRow sourceObj, AssetBase targetObject)
        {
            try
            {
                // The column is found by the Status field's name, not through the rule's mappings.
                if (VNDataRow.ColumnExists(sourceObj, Asset.DtsFields.Status.Name))
                {
                    var StatusText = VNDataRow.Get(sourceObj, Asset.DtsFields.Status.Name);
                    // The comparison ignores case. Only "REPAIR" and "LOST" set a status; any
                    // other text leaves the status unchanged.
                    switch (StatusText.ToUpper())
                    {
                        case "REPAIR":
                            targetObject.AdditionalData.Add(Asset.DtsFields.Status.Name, Asset.StatusLifeCycle.InRepair);
                            break;
                        case "LOST":
                            targetObject.AdditionalData.Add(Asset.DtsFields.Status.Name, Asset.StatusLifeCycle.Lost);
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
            }
        }

    }
}
