/*
 * Manages one lookup table of choices, each with an ID and a name, kept in a database table
 * (SourceTableName) inside a data store chosen from a VNDataStoreCollection by DSType.
 * Constructors fill the table definition either directly or from its registration row in
 * tblDtsFieldValueTables, and Load then resolves the data store from _dsColl, so _dsColl has to be
 * set before Load runs. Lookups by ID and by name check the in-memory _choiceValues list first,
 * then query the database, and record misses in two lists so a repeated miss costs no query until
 * an insert clears it. The add methods insert rows with the next free ID (max + 1), while
 * RegisterInDB, RegisterDependentTable and CreateInDB maintain the registration row and the
 * physical table.
 */
using System;
using System.Collections.Generic;
using MqUtilsNET;
using System.Linq;
using System.Diagnostics;
using System.Data;

namespace CyneZo
{
  /// <summary>
  /// Definition properties such as SourceTableName, DSType, Caption, ListType, CustomOrder,
  /// FilterContext and FilterProject are inherited from ChoiceTableDef and are set here through
  /// Load or CopyFrom.
  /// </summary>
  public class ChoiceTable : ChoiceTableDef
  {
    /// <summary>
    /// Backing field for ChoicesDataStore; Load, CreateInDB and the setter assign it, and several
    /// lookups read it directly without the lazy resolution below.
    /// </summary>
    VNDataStore _choicesDS;
    /// <summary>
    /// On first read with no store set, the getter resolves one from _dsColl by DSType. Without a
    /// collection it logs a warning with a stack trace and returns null, which AddChoiceToDB checks
    /// for before inserting.
    /// </summary>
    public VNDataStore ChoicesDataStore
    {
      get
      {
        if (_choicesDS == null)
        {
          if (_dsColl != null)
          {
            // The int cast selects the collection's integer overload of Get.
            _choicesDS = _dsColl.Get((int)DSType);
          }
          else
          {
            // At this point we only have the data store type but not the collection
            // so we can't get the relevant data store.
            StackTrace st = new StackTrace();
            MqEventLog.LogWarning("ChoiceTable.ChoicesDataStore - _dsColl is null " + st);
          }
        }
        return _choicesDS;
      }
      set { _choicesDS = value; }
    }
    /// <summary>
    /// Column-name prefix of the alias columns that FirstNameFromAlias searches; "Import_" plus
    /// this prefix names a second group of alias columns.
    /// </summary>
    public const string FLD_ALIAS_PREFIX = "Alias_";
    /// <summary>
    /// Table name that LoadSpecial recognises even when it has no registration row.
    /// </summary>
    private const string TBL_SLA = "tblSLA";
    /// <summary>
    /// Stored as an int in the nType column. RegisterInDB writes it on update only when it is
    /// greater than Unknown (0).
    /// </summary>
    public enum Type
    {
      Unknown = 0,
      Short_Static_1Col = 1,
      Short_Dynamic_1Col = 2,
      Long_Dynamic_1Col = 3,
      Long_Dynamic_MCol = 4,
      Short_Static_MCol = 5,
      Short_Dynamic_MCol = 6
    }
    /// <summary>
    /// Built once by the Table property from the current store and SourceTableName; later changes
    /// to either do not rebuild it.
    /// </summary>
    DBTable _dbTable;

    /// <summary>
    /// Sentinel returned by the ID lookups when nothing matches; GetChoice(int) returns null for it
    /// without querying.
    /// </summary>
    public const int ID_NotFound = -5555;
    /// <summary>
    /// Passed as a choice ID, it tells AddChoiceToDB to match the choice by name or give it a fresh
    /// ID.
    /// </summary>
    public const int Take_Next_ID = -5554;
    /// <summary>
    /// Registration table holding one row per choice table, keyed by tSourceTableName plus nDSType.
    /// </summary>
    public const string TBL_DTS_FIELD_VALUE_TABLES = "tblDtsFieldValueTables";
    public const string FLD_SRC_TBL_NAME = "tSourceTableName";
    public const string FLD_DS_TYPE = "nDSType";
    public const string FLD_ID = "nID";
    public const string FLD_NAME = "tName";
    const string FLD_CAPTION = "tCaption";
    const string FLD_CUSTOM_ORDER = "fChoiceOrder";
    const string FLD_EDITABLE = "fEditable";
    const string FLD_FILTER_CONTEXT = "fFilterContext";
    const string FLD_FILTER_PROJECT = "nFilterProject";
    public const string FLD_TYPE = "nType";
    public const string FLD_LAYOUT_ID = "nLayout";
    public const string FLD_DEPENDENT_TABLE = "tDependentTable";
    public const string FLD_TIMESTAMP = "dTimestamp";

    /// <summary>
    /// Default column names; Load resets them to these constants, and the Field constructor may
    /// override them after loading.
    /// </summary>
    public string IDField { get; set; } = FLD_ID;
    public string NameField { get; set; } = FLD_NAME;
    /// <summary>
    /// Extra condition ANDed into name lookups and the name existence check in AddChoiceToDB; Load
    /// resets it to empty.
    /// </summary>
    public string Where { get; set; }

    int _layout;
    public int Layout { get; set; }
    /// <summary>
    /// Filled from the registration row's dTimestamp by LoadFromDataRow; every other load path
    /// passes DateTime.MinValue, which makes IsCustom false.
    /// </summary>
    public DateTime LastChangeTS { get; set; }
    public string AdditionalValue1Field { get; set; }

    /// <summary>
    /// Cache of loaded choices. Lookups append to it, and GetAllChoices returns this same list
    /// object, so callers share the live cache.
    /// </summary>
    List<ChoiceValue> _choiceValues = new List<ChoiceValue>();
    /// <summary>
    /// Names known to be absent, matched by exact string; AddChoiceToDB removes a name from this
    /// list when it inserts it.
    /// </summary>
    List<string> _notInDBChoiceNames = new List<string>();
    /// <summary>
    /// IDs known to be absent; AddChoiceToDB removes an inserted ID from this list.
    /// </summary>
    List<int> _notInDBChoiceIDs = new List<int>();

    /// <summary>
    /// Source of data stores for Load, the ChoicesDataStore getter, SetListType and
    /// RegisterDependentTable; the parameterless constructor leaves it null.
    /// </summary>
    VNDataStoreCollection _dsColl;

    /// <summary>
    /// Used by CreateAndRegister, which fills the definition through CopyFrom and supplies the
    /// store through CreateInDB.
    /// </summary>
    public ChoiceTable()
    {

    }

    /// <summary>
    /// Passes only the values Load accepts, so ID, Caption and Editable from tblDef are not copied,
    /// unlike in CopyFrom. Layout is 0 and the timestamp is MinValue.
    /// </summary>
    public ChoiceTable(ChoiceTableDef tblDef, VNDataStoreCollection dsColl)
    {
      try
      {
        _dsColl = dsColl;
        Load(tblDef.SourceTableName, tblDef.DSType, tblDef.FilterContext, tblDef.FilterProject, tblDef.CustomOrder, tblDef.ListType, 0, DateTime.MinValue);
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
    }

    /// <summary>
    /// Loads a bare definition: no context filter, FilterProject -1, no custom order and list type
    /// Unknown.
    /// </summary>
    public ChoiceTable(string tableName, VNDataStore.DataStoreType dsType, VNDataStoreCollection dsColl)
    {
      try
      {
        _dsColl = dsColl;
        Load(tableName, dsType, false, -1, false, Type.Unknown, 0, DateTime.MinValue);
      }
      catch (Exception e)
      {
        MqEventLog.LogError(e);
      }
    }

    /// <summary>
    /// Acts only when the field names a choice table with a positive data store type; otherwise the
    /// object keeps its defaults and _dsColl stays null.
    /// </summary>
    public ChoiceTable(Field fld, VNDataStoreCollection dsColl)
    {
      try
      {
        if (!string.IsNullOrEmpty(fld.ChoiceTable) && fld.ChoiceTable_DSType > 0)
        {
          VNDataRow row;
          bool rowFound = false;
          _dsColl = dsColl;
          // Set before the registry search so the store is known even if no registration row or
          // special case matches.
          ChoicesDataStore = dsColl.Get((int)fld.ChoiceTable_DSType);

          SQLStatementBuilder sqlSel = new SQLStatementBuilder();
          sqlSel.SelectAll(TBL_DTS_FIELD_VALUE_TABLES);
          sqlSel.AddEqualCondition(FLD_SRC_TBL_NAME, fld.ChoiceTable);
          sqlSel.AddEqualCondition(FLD_DS_TYPE, (int)fld.ChoiceTable_DSType);
          // For a users-store table the definition store is skipped and the users store is queried
          // directly.
          if (fld.ChoiceTable_DSType != VNDataStore.DataStoreType.cenUsers)
          {
            // Check in the defDS first
            row = dsColl.Get(VNDataStore.DataStoreType.cenDef).GetRow(sqlSel);
            if (row != null)
            {
              // Found this ChoiceTable in the defDb
              LoadFromDataRow(row);
              rowFound = true;
            }
          }
          // Reached when the source is a users-store table or the definition store had no row; if
          // the users store has none either, LoadSpecial gets a last try.
          if (!rowFound)
          {
            // Not found in the defDB, maybe it's in the user db
            // This will be the case anyway unless the source data store is a user data store
            row = dsColl.Get(VNDataStore.DataStoreType.cenUsers).GetRow(sqlSel);
            if (row != null)
            {
              LoadFromDataRow(row);
            }
            else
            {
              // This should not happen
              // tblDtsFieldValueTables is hard coded as defDb table,
              // so if this choice table is a user table it should be in users db.
              // But if the source is in users db, the registration might be missing
              if (!LoadSpecial(fld))
              {
                // Unknown choice table
                MqEventLog.LogInformation("ChoiceTable not loaded with SQL " + sqlSel + " in " + dsColl.Get(VNDataStore.DataStoreType.cenDef).DatabaseName + " or " + dsColl.Get(VNDataStore.DataStoreType.cenUsers).DatabaseName);
              }
            }
          }
          // The field-level overrides are applied after loading because Load resets IDField,
          // NameField and Where to their defaults.
          if (SourceTableName != "")
          {
            if (fld.ChoiceTable_IDField != "") IDField = fld.ChoiceTable_IDField.Trim();
            if (fld.ChoiceTable_NameField != "") NameField = fld.ChoiceTable_NameField.Trim();
            if (fld.ChoiceTable_Where != "")
            {
              Where = fld.ChoiceTable_Where.Trim();
            }
          }
        }
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Maps the registry columns to Load's arguments, casting the integers in nDSType and nType to
    /// their enums. Failures are logged, not thrown.
    /// </summary>
    internal void LoadFromDataRow(VNDataRow row)
    {
      try
      {
        DateTime date = row.GetD(FLD_TIMESTAMP);
        Load(row.Get(FLD_SRC_TBL_NAME), 
             (VNDataStore.DataStoreType)row.GetL(FLD_DS_TYPE), 
             row.GetB(FLD_FILTER_CONTEXT),
             row.GetL(FLD_FILTER_PROJECT), 
             row.GetB(FLD_CUSTOM_ORDER), 
             (Type)row.GetL(FLD_TYPE), 
             row.GetL(FLD_LAYOUT_ID),
             date);
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Gives two known table names a fixed list type when they have no registry row; returns false
    /// for any other name, so the caller can log it.
    /// </summary>
    internal bool LoadSpecial(Field fld)
    {
      bool foundSpecial = false;

      if (fld.ChoiceTable == "tblDtsFields")
      {
        Load(fld.ChoiceTable, fld.ChoiceTable_DSType, false, 0, false, Type.Long_Dynamic_MCol, 0, DateTime.MinValue);
        foundSpecial = true;
      }

      if (fld.ChoiceTable == TBL_SLA)
      {
        Load(fld.ChoiceTable, fld.ChoiceTable_DSType, false, 0, false, Type.Short_Dynamic_1Col, 0, DateTime.MinValue);
        foundSpecial = true;
      }

      return foundSpecial;
    }

    /// <summary>
    /// Overwrites all definition values, resets the column names and Where, and then resolves the
    /// store. If _dsColl is null, the exception is caught after the fields are assigned, and
    /// _choicesDS keeps its previous value.
    /// </summary>
    internal void Load(string sourceTableName, VNDataStore.DataStoreType dsType, bool filterContext, 
      int filterProject, bool customOrder, Type type, int layout, DateTime lastChangeTS)
    {
      try
      {
        SourceTableName = sourceTableName;
        DSType = dsType;
        IDField = ChoiceTable.FLD_ID;
        NameField = ChoiceTable.FLD_NAME;
        Where = "";
        FilterContext = filterContext;
        FilterProject = filterProject;
        CustomOrder = customOrder;
        ListType = type;
        Layout = layout;
        LastChangeTS = lastChangeTS;
        _choicesDS = _dsColl.Get((int)DSType);
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Returns an empty string when the ID is unknown, which ValueExists relies on.
    /// </summary>
    public string GetName(int valueID)
    {
      string result = "";
      ChoiceValue found = GetChoice(valueID);
      if (found != null)
      {
        result = found.Name;
      }
      return result;
    }

    /// <summary>
    /// Example: the first call for ID 7 queries the table. A found row is cached and served from
    /// memory afterwards; a missing row puts 7 in _notInDBChoiceIDs, and later calls return null
    /// with no query until AddChoiceToDB inserts ID 7. The query matches the nID constant rather
    /// than IDField and ignores Where.
    /// </summary>
    public ChoiceValue GetChoice(int valueID)
    {
      ChoiceValue value = null;

      if (valueID != ID_NotFound)
      {
        // First check in the memory for fast checking of already found values
        if (_choiceValues.Exists((c) => c.ID == valueID))
        {
          value = _choiceValues.First((c) => c.ID == valueID);
        }
        else
        {
          if (!_notInDBChoiceIDs.Contains(valueID))
          {
            // Go search in the database for the name
            ChoiceValue newValue = null;
            SQLStatementBuilder sqlSel = new SQLStatementBuilder();
            sqlSel.SelectAll(SourceTableName);
            sqlSel.AddEqualCondition(ChoiceTable.FLD_ID, valueID);
            // Reads _choicesDS directly, so a store that was never resolved is not fetched here.
            VNDataRow row = _choicesDS.GetRow(sqlSel.GetSQL());
            if (row != null)
            {
              newValue = new ChoiceValue();
              newValue.Load(row, this);
              _choiceValues.Add(newValue);
            }
            else
            {
              _notInDBChoiceIDs.Add(valueID);
            }
            value = newValue;
          }
        }
      }
      return value;
    }

    /// <summary>
    /// A choice whose name is empty also counts as absent, since existence is judged by the name.
    /// </summary>
    public bool ValueExists(int choiceID)
    {
      string name = GetName(choiceID);
      return name != "";
    }


    /// <param name="valIDorName">is the ID of the choice or the String to look for in this choice table</param>
    /// <param name="valueIsID">true means the choice is the ID was found, false the name was found or no match was found</param>
    public bool IsValidValue(object valIDorName, out bool valueIsID)
    {
      // Traced: "12" with ID 12 present gives true and valueIsID true. "12" with no ID 12 but a
      // choice named "12" gives true and false. "Open" is not numeric, so it is checked by name
      // only. Null or empty input counts as valid, with valueIsID false.
      bool result = true;
      valueIsID = false;

      if (!MqCenUtils.IsNullOrEmpty(valIDorName))
      {
        string valueToCheck = MqCenUtils.IfNull(valIDorName);
        int id;
        if (int.TryParse(valueToCheck, out id))
        {
          if (!ValueExists(id))
          {
            // The choice id doesn't exist, check if the name does
            result = false;
          }
          else
          {
            valueIsID = true;
          }
        }
        else
        {
          result = false;
        }
        // The name check runs whenever the ID path failed, so numeric text can still match a
        // choice by its name.
        if (!result)
        {
          if (!ValueExistsWithName(valueToCheck))
          {
            result = false;
          }
          else
          {
            // The name was found
            result = true;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Goes through GetChoice(string), so the lookup uses the name cache, the miss list and Where.
    /// </summary>
    public bool ValueExistsWithName(string choiceName)
    {
      int id = GetID(choiceName);
      return (id != ID_NotFound);
    }

    /// <summary>
    /// Returns ID_NotFound when the name is blank or unknown; exceptions are logged along with the
    /// table, the database and a stack trace.
    /// </summary>
    public int GetID(string sChoiceName)
    {
      int value = ID_NotFound;
      try
      {
        ChoiceValue found = GetChoice(sChoiceName);
        if (found != null)
        {
          value = found.ID;
        }
      }
      catch (Exception e)
      {
        StackTrace st = new StackTrace();
        MqEventLog.LogError("ChoiceTable.GetID, choice: " + sChoiceName + ", Table: " + SourceTableName + ", DB:" + _choicesDS.DatabaseFullName + "\nStack:" + st);
        MqEventLog.LogError(e);
      }
      return value;
    }

    /// <summary>
    /// Returns ID_NotFound both for an unknown ID and for a choice whose dependent value is 0.
    /// </summary>
    public int GetDependentValueID(int valueID)
    {
      int depValueID = ID_NotFound;
      ChoiceValue found = GetChoice(valueID);
      if ((found != null) && (found.DependentValue != 0))
      {
        depValueID = found.DependentValue;
      }
      return depValueID;
    }

    /// <summary>
    /// Unlike the ID overload, this returns the stored dependent value even when it is 0, and it
    /// logs every lookup.
    /// </summary>
    public int GetDependentValueID(string name)
    {
      int depValueID = ID_NotFound;
      ChoiceValue found = GetChoice(name);
      if (found != null)
      {
        depValueID = found.DependentValue;
      }
      MqEventLog.LogInformation("Value Name:" + name + ", found dependent value:" + depValueID + ", for choice table: " + Caption);
      return depValueID;
    }

    /// <summary>
    /// Reads any column of the row whose NameField equals nameToMatch, bypassing the cache and
    /// Where. A blank argument or a column missing from the table gives ID_NotFound without a
    /// query.
    /// </summary>
    public int GetAnyValueFromName(string nameToMatch, string getTheValueFromFieldName)
    {
      int valueID = ID_NotFound;
      if (!string.IsNullOrWhiteSpace(nameToMatch) && !string.IsNullOrWhiteSpace(getTheValueFromFieldName))
      {
        if (Table.FieldExists(getTheValueFromFieldName))
        {
          SQLStatementBuilder sqlSel = new SQLStatementBuilder();
          sqlSel.Select(getTheValueFromFieldName, SourceTableName);
          sqlSel.AddEqualCondition(NameField, nameToMatch);
          valueID = _choicesDS.Execute_GetID(sqlSel.GetSQL());
        }
      }
      return valueID;
    }

    /// <summary>
    /// Each name goes through GetChoice(string) (cache, miss list, database). Unknown names are
    /// inserted with a new ID; known ones get SetImportedTS only when timeStampUpdates is true.
    /// </summary>
    public void AddChoicesToDB(IEnumerable<string> newChoiceNames, bool timeStampUpdates = false)
    {
      foreach (string aChoice in newChoiceNames)
      {
        ChoiceValue existingChoice = GetChoice(aChoice);
        if (existingChoice == null)
        {
          AddChoiceToDB(aChoice);
        }
        else
        {
          if (timeStampUpdates)
            existingChoice.SetImportedTS(this);
        }
      }
    }

    /// <summary>
    /// Dictionary keys are used as explicit IDs; an ID already in the table is skipped and its name
    /// is left unchanged.
    /// </summary>
    public void AddChoicesToDB(Dictionary<int, string> newChoices)
    {
      foreach (KeyValuePair<int, string> aChoice in newChoices)
      {
        AddChoiceToDB(aChoice.Key, aChoice.Value);
      }
    }

    public void AddChoiceToDB(int id, string newChoiceName)
    {
      ChoiceValue newChoice = new ChoiceValue();
      newChoice.ID = id;
      newChoice.Name = newChoiceName;
      AddChoiceToDB(newChoice);
    }

    /// <summary>
    /// Builds the same choice as AddChoiceToDB(int, string); the existence check on the ID inside
    /// AddChoiceToDB is what skips IDs already present.
    /// </summary>
    public void AddChoiceToDBIfIDDoesntExist(int id, string newChoiceName)
    {
      ChoiceValue newChoice = new ChoiceValue();
      newChoice.ID = id;
      newChoice.Name = newChoiceName;
      AddChoiceToDB(newChoice);
    }

    /// <summary>
    /// The dependent value is written only if it is nonzero, not ID_NotFound, and the table has the
    /// dependent-value column.
    /// </summary>
    public void AddChoiceToDB(int id, string newChoiceName, int dependentValue)
    {
      ChoiceValue choice = new ChoiceValue();
      choice.ID = id;
      choice.Name = newChoiceName;
      choice.DependentValue = dependentValue;
      AddChoiceToDB(choice);
    }

    /// <summary>
    /// Returns the ID allocated by the insert. If the name already exists, or the store is null,
    /// the ID stays Take_Next_ID (-5554).
    /// </summary>
    public int AddChoiceToDB(string newChoiceName)
    {
      ChoiceValue newChoice = new ChoiceValue();
      newChoice.ID = Take_Next_ID;
      newChoice.Name = newChoiceName;
      AddChoiceToDB(newChoice);
      return newChoice.ID;
    }

    public bool AddChoiceToDB(ChoiceValue newChoice)
    {
      return AddChoiceToDB(newChoice, null);
    }

    /// <returns>true if the choice was added or if it exists already</returns>
    public bool AddChoiceToDB(ChoiceValue newChoice, SQLStatementBuilder additionalInsertFields)
    {
      // Returns true both when it inserts and when the choice already exists; false means the
      // store was null or an exception was logged.
      bool result = false;
      try
      {
        if (ChoicesDataStore == null)
        {
          MqEventLog.LogWarning("AddChoiceToDB " + newChoice.Name + " to " + SourceTableName + " - DataStore is null");
        }
        else
        {
          MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding a new choice record ID:" + newChoice.ID + ", Name:" + newChoice.Name + ", to table: " + SourceTableName + " in db:" + ChoicesDataStore.DatabaseName);
          // Trimming changes the caller's ChoiceValue, so later cache and miss-list updates use
          // the trimmed name.
          newChoice.Name = newChoice.Name.Trim();
          bool recordExists = false;
          // ID 0 is treated like Take_Next_ID. The name check uses NameField and Where, while the
          // ID check below uses nID with no condition.
          if (newChoice.ID == Take_Next_ID || newChoice.ID == 0)
          {
            // Check in the table if a choice with the Name already exists
            if (Table.RecordExists(NameField, newChoice.Name, Where))
            {
              recordExists = true;
            }
            else
            {
              // It doesn't exist, create it with a new ID
              recordExists = false;
              // Example: with a highest nID of 41, the new choice gets 42.
              newChoice.ID = Table.GetMax(FLD_ID, "") + 1;
            }
          }
          // With an explicit ID only the ID is compared, so a name already present under another
          // ID is inserted again under the new ID.
          if (recordExists || Table.RecordExists(newChoice.ID, FLD_ID, ""))
          {
            MqEventLog.LogInformation("ChoiceTable.AddToDB, The choice record ID:" + newChoice.ID + " already exists in table: " + SourceTableName + ", db:" + ChoicesDataStore.DatabaseName);
          }
          else
          {
            SQLStatementBuilder sqlIns;
            // A supplied builder is reused as this insert statement instead of a new one.
            if (additionalInsertFields == null)
              sqlIns = new SQLStatementBuilder();
            else
              sqlIns = additionalInsertFields;
            sqlIns.Start_Insert(SourceTableName);
            sqlIns.AddInsertField(FLD_ID, newChoice.ID);
            // Name is written to the tName constant column, not to NameField.
            sqlIns.AddInsertField(FLD_NAME, newChoice.Name);
            // The custom ID column is optional. When it exists and CustomID is 0, the next value
            // is max + 1; for example, a highest nChoiceID of 9 gives 10.
            if (Table.FieldExists(ChoiceValue.FLD_CUSTOM_ID))
            {
              if (newChoice.CustomID == 0)
              {
                // Take the next available custom ID
                newChoice.CustomID = Table.GetMax(ChoiceValue.FLD_CUSTOM_ID, "") + 1;
              }
              sqlIns.AddInsertField(ChoiceValue.FLD_CUSTOM_ID, newChoice.CustomID);
            }
            if ((newChoice.DependentValue != 0) && (newChoice.DependentValue != ID_NotFound) &&
              Table.FieldExists(ChoiceValue.FLD_DEPENDENT_VALUE))
            {
              sqlIns.AddInsertField(ChoiceValue.FLD_DEPENDENT_VALUE, newChoice.DependentValue);
            }
            sqlIns.FinishInsert();
            // ExecuteScalar runs the insert.
            ChoicesDataStore.ExecuteScalar(sqlIns);
            // Lookups that missed before the insert must not keep reporting the new choice as absent.
            _notInDBChoiceNames.Remove(newChoice.Name);
            // The inserted choice is not added to _choiceValues, so the next GetChoice for it
            // reads it back from the database.
            _notInDBChoiceIDs.Remove(newChoice.ID);
          }
          result = true;
        }
      }
      catch (Exception e) { MqEventLog.LogError(e); }
      return result;
    }

    /// <summary>
    /// An unknown ID is ignored; the method returns true either way.
    /// </summary>
    public bool UpdateChoice(int choiceIDToUpdate, ChoiceValue newChoice)
    {
      ChoiceValue choice = GetChoice(choiceIDToUpdate);
      if (choice != null)
      {
        choice.Update(newChoice, this);
      }
      return true;
    }

    /// <summary>
    /// Renames only when the current name equals ifOldName exactly (case-sensitive); returns true
    /// whether or not anything changed.
    /// </summary>
    public bool RenameChoiceIfOldName(int choiceIDToUpdate, string newName, string ifOldName)
    {
      ChoiceValue choice = GetChoice(choiceIDToUpdate);
      if (choice != null && choice.Name == ifOldName)
      {
        choice.Rename(newName, this);
      }
      return true;
    }

    /// <summary>
    /// Passes a ChoiceValue with only Name set; what ChoiceValue.Update does with the other fields
    /// decides what is overwritten.
    /// </summary>
    public bool UpdateChoice(int choiceIDToUpdate, string newChoiceName)
    {
      ChoiceValue newValue = new ChoiceValue();
      newValue.Name = newChoiceName;
      return UpdateChoice(choiceIDToUpdate, newValue);
    }

    public void RemoveChoices(string[] choiceNamesToRemove)
    {
      foreach (string aChoice in choiceNamesToRemove)
      {
        RemoveChoice(aChoice);
      }
    }

    /// <summary>
    /// Deletes by nID and drops matching entries from the cache; failures are logged, not thrown.
    /// </summary>
    public void RemoveChoice(int choiceIDToRemove)
    {
      try
      {
        SQLStatementBuilder sql = new SQLStatementBuilder();
        sql.Start_Delete(SourceTableName, 0);
        sql.AddEqualCondition(FLD_ID, choiceIDToRemove);
        ChoicesDataStore.ExecuteNonQuery(sql);
        _choiceValues.RemoveAll((c) => c.ID == choiceIDToRemove);
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Deletes by the tName constant column; the cache is pruned case-insensitively.
    /// </summary>
    public void RemoveChoice(string choiceNameToRemove)
    {
      try
      {
        SQLStatementBuilder sql = new SQLStatementBuilder();
        sql.Start_Delete(SourceTableName, 0);
        sql.AddEqualCondition(FLD_NAME, choiceNameToRemove);
        ChoicesDataStore.ExecuteNonQuery(sql);
        _choiceValues.RemoveAll((c) => string.Equals(c.Name, choiceNameToRemove, StringComparison.OrdinalIgnoreCase));
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Registers the table in tblDtsFieldValueTables, keyed by DSType plus SourceTableName: it
    /// inserts a full row if none exists, otherwise it updates selected columns. nType and nLayout
    /// are written only if those columns exist.
    /// </summary>
    public void RegisterInDB(VNDataStore defDatastore)
    {
      try
      {
        DBTable tblTblRegister = new DBTable(defDatastore, TBL_DTS_FIELD_VALUE_TABLES);
        if (tblTblRegister.Exists())
        {
          if (!VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES,
            FLD_DS_TYPE, (int)DSType,
            FLD_SRC_TBL_NAME, SourceTableName, defDatastore))
          {
            // Create a new record for this choice value table
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_DTS_FIELD_VALUE_TABLES);
            sql.AddInsertField(FLD_SRC_TBL_NAME, SourceTableName);
            sql.AddInsertField(FLD_DS_TYPE, (int)DSType);
            // Both ID and the table name (as tName) come from this object's definition.
            sql.AddInsertField(FLD_ID, ID);
            sql.AddInsertField(FLD_NAME, SourceTableName);
            sql.AddInsertField(FLD_CAPTION, Caption);
            sql.AddInsertField(FLD_CUSTOM_ORDER, CustomOrder);
            sql.AddInsertField(FLD_EDITABLE, Editable);
            sql.AddInsertField(FLD_FILTER_CONTEXT, FilterContext);
            sql.AddInsertField(FLD_FILTER_PROJECT, FilterProject);
            if (tblTblRegister.FieldExists(FLD_TYPE))
            {
              sql.AddInsertField(FLD_TYPE, (int)ListType);
            }
            if (tblTblRegister.FieldExists(FLD_LAYOUT_ID))
            {
              sql.AddInsertField(FLD_LAYOUT_ID, Layout);
            }
            sql.FinishInsert();
            MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding definition of choice table. SQL:" + sql + " in " + defDatastore.DatabaseName);
            defDatastore.ExecuteNonQuery(sql);
          }
          else
          {
            // Update information about this choice value table
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(TBL_DTS_FIELD_VALUE_TABLES);
            // In the update, only non-empty or positive values are written, so false, zero or
            // empty values never overwrite stored ones; with nothing to set, no statement runs.
            bool update = false;
            if (!string.IsNullOrEmpty(SourceTableName))
            {
              sql.AddUpdateSet(FLD_NAME, SourceTableName);
              update = true;
            }

            if (!string.IsNullOrEmpty(Caption))
            {
              sql.AddUpdateSet(FLD_CAPTION, Caption);
              update = true;
            }

            if (FilterContext)
            {
              sql.AddUpdateSet(FLD_FILTER_CONTEXT, FilterContext);
              update = true;
            }

            if (FilterProject > 0)
            {
              sql.AddUpdateSet(FLD_FILTER_PROJECT, FilterProject);
              update = true;
            }

            if (ListType > 0)
            {
              if (tblTblRegister.FieldExists(FLD_TYPE))
              {
                sql.AddUpdateSet(FLD_TYPE, (int)ListType);
                update = true;
              }
            }

            if (Layout > 0)
            {
              if (tblTblRegister.FieldExists(FLD_LAYOUT_ID))
              {
                sql.AddUpdateSet(FLD_LAYOUT_ID, Layout);
                update = true;
              }
            }

            if (update)
            {
              // The WHERE conditions are added only after the SET clauses have been collected.
              sql.AddEqualCondition(FLD_SRC_TBL_NAME, SourceTableName);
              sql.AddEqualCondition(FLD_DS_TYPE, (int)DSType);
              MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + sql + " in " + defDatastore.DatabaseName);
              defDatastore.ExecuteNonQuery(sql);
            }
          }
        }
        else
        {
          MqEventLog.LogWarning("ChoiceTable.RegisterInDB, Table tblDtsFieldValueTables doesn't exist in " + defDatastore.DatabaseName + " when registering " + SourceTableName + " (" + DSType + ")");
        }
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Creates the table with nID as the clustered primary key plus nChoiceID and tName, then
    /// attaches the store. The store is assigned even when it is null; _dbTable is not rebuilt.
    /// </summary>
    public void CreateInDB(VNDataStore dsToCreateIn)
    {
      try
      {
        if (dsToCreateIn != null)
        {
          if (!dsToCreateIn.GetTable(SourceTableName).Exists())
          {
            // Doubling ']' keeps the name inside the bracket-quoted identifier; "a]b" becomes
            // [a]]b].
            string safeTableName = (SourceTableName ?? "").Replace("]", "]]");
            string sqlCreateTbl = "CREATE TABLE [" + safeTableName + "]( [nID][int] NOT NULL,  [nChoiceID] [int] NULL, [tName] [varchar] (255) NULL, " +
                          "CONSTRAINT[PK_" + safeTableName + "] PRIMARY KEY CLUSTERED ([nID] ASC) )";
            dsToCreateIn.ExecuteNonQuery(sqlCreateTbl);
            MqEventLog.LogInformation("ChoiceTable.CreateInDB, Created a new choice table:" + SourceTableName + " in " + dsToCreateIn.DatabaseFullName);
          }
          else
          {
            MqEventLog.LogInformation("ChoiceTable.CreateInDB, The choice table:" + SourceTableName + " already exists");
          }
        }
        ChoicesDataStore = dsToCreateIn;
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    /// <summary>
    /// Reads every row, ordered by nChoiceID for custom order or else by NameField, and merges it
    /// into the cache without replacing entries already there. The returned list is the cache, so
    /// earlier cached entries come first and the database order applies only to new ones; Where is
    /// not applied.
    /// </summary>
    public List<ChoiceValue> GetAllChoices()
    {
      SQLStatementBuilder sql = new SQLStatementBuilder();
      sql.SelectAll(SourceTableName, 0);
      if (CustomOrder)
      {
        sql.Sort(ChoiceValue.FLD_CUSTOM_ID);
      }
      else
      {
        sql.Sort(NameField);
      }
      DataSet ds = ChoicesDataStore.ExecuteQuery(sql);
      foreach (DataRow row in ds.Tables[0].Rows)
      {
        VNDataRow dtsRow = new VNDataRow(row);
        ChoiceValue choice = new ChoiceValue();
        choice.Load(dtsRow, this);
        if (!_choiceValues.Exists((x) => x.ID == choice.ID))
        {
          _choiceValues.Add(choice);
        }
      }
      return _choiceValues;
    }

    public void SetListType(Type listType)
    {
      SetListType(listType, 0, 0);
    }

    /// <summary>
    /// Needs _dsColl. Layout and FilterProject change only when layoutID is positive; the
    /// registration is written into ChoicesDataStore.
    /// </summary>
    public void SetListType(Type listType, int layoutID, int layoutProjID)
    {
      if (_dsColl != null)
      {
        ListType = listType;
        if (layoutID > 0)
        {
          Layout = layoutID;
          FilterProject = layoutProjID;
        }
        RegisterInDB(ChoicesDataStore);
      }
      else
      {
        MqEventLog.LogWarning("ChoiceTable.SetListType _dsColl isn't set");
      }
    }

    /// <summary>
    /// Each enum member becomes a choice whose ID is its numeric value and whose name comes from
    /// ConvertEnumToName. IDs already in the table are skipped, so a renamed member does not update
    /// its row.
    /// </summary>
    public void UpdateFromEnum(System.Type type)
    {
      foreach (int choiceNumber in Enum.GetValues(type))
      {
        ChoiceValue choice = new ChoiceValue();
        choice.ID = choiceNumber;
        choice.Name = ConvertEnumToName(type, choiceNumber);
        AddChoiceToDB(choice);
      }
    }

    /// <summary>
    /// Tries an exact name first, then the alias columns, then the Import_ alias columns, and
    /// returns the matched choice's name. Example: "NY" with no choice named "NY", but an alias
    /// column holding "NY" on choice 5, returns the name of choice 5 and sets the out ID to 5.
    /// Blank input returns "" and ID_NotFound.
    /// </summary>
    public string FirstNameFromAlias(string nameOrAliasToSearch, out int validFoundChoiceID)
    {
      string foundName = "";
      validFoundChoiceID = GetID(nameOrAliasToSearch);
      if (!string.IsNullOrWhiteSpace(nameOrAliasToSearch))
      {
        if (validFoundChoiceID == ID_NotFound)
        {
          validFoundChoiceID = Table.FirstMatchInFields(nameOrAliasToSearch, FLD_ALIAS_PREFIX, IDField, false);
          // 0 from the alias search is treated as no match, like ID_NotFound.
          if (validFoundChoiceID == 0 || validFoundChoiceID == ID_NotFound)
          {
            // Last check for historical import aliases.
            validFoundChoiceID = Table.FirstMatchInFields(nameOrAliasToSearch, "Import_" + FLD_ALIAS_PREFIX, IDField, false);
          }
          if (validFoundChoiceID != 0 && validFoundChoiceID != ID_NotFound)
          {
            foundName = GetName(validFoundChoiceID);
          }
        }
        else
        {
          foundName = nameOrAliasToSearch;
        }
      }
      MqEventLog.LogInformation("Checked if the name [" + nameOrAliasToSearch + "] is an alias of a choice value.\nResult: " + foundName);
      return foundName;
    }

    /// <summary>
    /// Lazily built over ChoicesDataStore and SourceTableName; used for existence checks, max
    /// values and adding fields.
    /// </summary>
    public DBTable Table
    {
      get
      {
        if (_dbTable == null)
        {
          _dbTable = new DBTable(ChoicesDataStore, SourceTableName);
        }
        return _dbTable;
      }
    }

    /// <summary>
    /// True only when the definition was loaded from a registration row with a non-minimum
    /// dTimestamp.
    /// </summary>
    public bool IsCustom
    {
      get
      {
        bool result = false;

        result = LastChangeTS != DateTime.MinValue;

        return result;
      }
    }

    /// <summary>
    /// Finds the choice whose nChoiceID equals the searched customID, or else the closest one.
    /// </summary>
    /// <param name="customIDToSearch"></param>
    /// <returns>Returns the choice where the nChoiceID field equals the searched customID.
    /// If no match is found then the choice with the highest lower nChoiceID is returned,
    /// otherwise the one with the smallest higher nChoiceID.</returns>
    public ChoiceValue FindBestMatchCustomID(int customIDToSearch)
    {
      // Order: exact match (cache or database), then a cached choice with customID - 1, then the
      // database's highest nChoiceID below the target, then its lowest above. Example: with 4, 8
      // and 15 stored and a search for 10, 8 is returned; with only 15 stored, 15. Rows from the
      // database steps are not cached.
      ChoiceValue row = null;
      try
      {
        row = GetFromCustomID(customIDToSearch);
        if (row == null)
        {
          // No exact match
          if (_choiceValues.Exists((c) => c.CustomID == customIDToSearch - 1))
          {
            row = _choiceValues.First((c) => c.CustomID == customIDToSearch - 1);
          }
        }
        if (row == null)
        {
          // Search in the database
          // Get the closest row that is lower, if any
          ChoiceValue newValue = null;
          SQLStatementBuilder sqlSel = new SQLStatementBuilder();
          sqlSel.SelectAll(SourceTableName, 1);
          sqlSel.AddLTCondition(ChoiceValue.FLD_CUSTOM_ID, customIDToSearch);
          sqlSel.Sort(ChoiceValue.FLD_CUSTOM_ID, OrderDirection.Descending);
          VNDataRow dataRow = _choicesDS.GetRow(sqlSel.GetSQL());
          if (dataRow != null)
          {
            newValue = new ChoiceValue();
            newValue.Load(dataRow, this);
          }
          row = newValue;
        }
        if (row == null)
        {
          // Get the value with the smallest nChoiceID that is higher than customIDToSearch
          ChoiceValue newValue = null;
          SQLStatementBuilder sqlSel = new SQLStatementBuilder();
          sqlSel.SelectAll(SourceTableName, 1);
          sqlSel.AddGTCondition(ChoiceValue.FLD_CUSTOM_ID, customIDToSearch);
          sqlSel.Sort(ChoiceValue.FLD_CUSTOM_ID);
          VNDataRow dataRow = _choicesDS.GetRow(sqlSel.GetSQL());
          if (dataRow != null)
          {
            newValue = new ChoiceValue();
            newValue.Load(dataRow, this);
          }
          row = newValue;
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
      return row;
    }

    /// <summary>
    /// Checks the cache first. A database hit is not added to the cache and a miss is not
    /// remembered, so each miss queries again.
    /// </summary>
    public ChoiceValue GetFromCustomID(int customIDToSearch)
    {
      ChoiceValue row = null;
      try
      {
        if (!_choiceValues.Exists((c) => c.CustomID == customIDToSearch))
        {
          ChoiceValue newValue = null;
          SQLStatementBuilder sqlSel = new SQLStatementBuilder();
          sqlSel.SelectAll(SourceTableName);
          sqlSel.AddEqualCondition(ChoiceValue.FLD_CUSTOM_ID, customIDToSearch);
          VNDataRow dataRow = _choicesDS.GetRow(sqlSel.GetSQL());
          if (dataRow != null)
          {
            newValue = new ChoiceValue();
            newValue.Load(dataRow, this);
          }
          row = newValue;
        }
        else
        {
          row = _choiceValues.First((c) => c.CustomID == customIDToSearch);
        }
      }
      catch (Exception ex) { MqEventLog.LogError(ex); }
      return row;
    }

    /// <summary>
    /// Blank names return null. The cache is matched case-insensitively, while the database query
    /// adds Where; exceptions are logged and give null.
    /// </summary>
    public ChoiceValue GetChoice(string name)
    {
      ChoiceValue value = null;
      try
      {
        if (!string.IsNullOrWhiteSpace(name))
        {
          // The cache matches names without case, as the database does.
          if (!_choiceValues.Exists((c) => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
          {
            if (!_notInDBChoiceNames.Contains(name))
            {
              // Go search in the database
              ChoiceValue newValue = null;
              SQLStatementBuilder sqlSel = new SQLStatementBuilder();
              sqlSel.SelectAll(SourceTableName);
              sqlSel.AddEqualCondition(NameField, name);
              sqlSel.AndToAllWhere(Where);
              VNDataRow row = _choicesDS.GetRow(sqlSel.GetSQL());
              if (row != null)
              {
                newValue = new ChoiceValue();
                newValue.Load(row, this);
                _choiceValues.Add(newValue);
              }
              else
              {
                // The miss list is matched by exact string, so "Open" and "open" are recorded and
                // checked separately.
                _notInDBChoiceNames.Add(name);
              }
              value = newValue;
            }
          }
          else
          {
            value = _choiceValues.First((c) => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
          }
        }
      }
      catch (Exception e) { MqEventLog.LogError(e); }
      return value;
    }

    /// <summary>
    /// Copies the nine definition values; Layout, LastChangeTS and the column overrides stay
    /// unchanged.
    /// </summary>
    public void CopyFrom(ChoiceTableDef tableDef)
    {
      ID = tableDef.ID;
      SourceTableName = tableDef.SourceTableName;
      DSType = tableDef.DSType;
      Caption = tableDef.Caption;
      CustomOrder = tableDef.CustomOrder;
      Editable = tableDef.Editable;
      FilterContext = tableDef.FilterContext;
      FilterProject = tableDef.FilterProject;
      ListType = tableDef.ListType;
    }

    /// <summary>
    /// The order matters: CopyFrom sets the name and type, CreateInDB creates the table and
    /// attaches the store (this instance has no _dsColl), and RegisterInDB then writes the
    /// registration. Defaults from the list, the enum and the dictionary follow. For example, with
    /// onlyAddDefValuesIfNoChoices true and 3 existing rows, the defaults are skipped.
    /// </summary>
    public static ChoiceTable CreateAndRegister(ChoiceTableDef tblDef, VNDataStoreCollection dataStores, bool onlyAddDefValuesIfNoChoices = false)
    {
      ChoiceTable newTable = new ChoiceTable();
      try
      {
        bool updateDefValues = true;
        VNDataStore ds = dataStores.Get(tblDef.DSType);
        newTable.CopyFrom(tblDef);
        newTable.CreateInDB(ds);
        // The registration goes into the data store of DSType, the same store that holds the
        // choices.
        newTable.RegisterInDB(dataStores.Get(tblDef.DSType));
        if (onlyAddDefValuesIfNoChoices)
        {
          if (ds.GetTable(tblDef.SourceTableName).GetRecordCount("") == 0)
          {
            updateDefValues = true;
          }
          else
          {
            updateDefValues = false;
          }
        }
        else
        {
          // Not specified whether to update def. values or not. By default always update.
          updateDefValues = true;
        }
        if (updateDefValues)
        {
          if (tblDef.DefaultChoices != null)
          {
            newTable.AddChoicesToDB(tblDef.DefaultChoices, false);
          }
          if (tblDef.DefaultChoicesEnum != null)
          {
            newTable.UpdateFromEnum(tblDef.DefaultChoicesEnum);
          }
          if (tblDef.DefaultChoicesDict != null)
          {
            newTable.AddChoicesToDB(tblDef.DefaultChoicesDict);
          }
        }
      }
      catch (Exception e) { MqEventLog.LogError(e); }
      return newTable;
    }

    /// <summary>
    /// Adds the numeric dependent-value column that AddChoiceToDB fills when it exists.
    /// </summary>
    public void CreateDependentValueColumnInTable(string dependentTable)
    {
      Table.AddField(ChoiceValue.FLD_DEPENDENT_VALUE, DataType.Number, 0, "");
    }

    /// <summary>
    /// Writes tDependentTable only when a registration row already exists; it needs _dsColl to find
    /// the store.
    /// </summary>
    public void RegisterDependentTable(string dependentTable)
    {
      try
      {
        VNDataStore defDatastore = _dsColl.Get((int)DSType);
        DBTable tblTblRegister = new DBTable(defDatastore, TBL_DTS_FIELD_VALUE_TABLES);
        if (tblTblRegister.Exists())
        {
          if (VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES,
            FLD_DS_TYPE, (int)DSType,
            FLD_SRC_TBL_NAME, SourceTableName, defDatastore))
          {
            // Update information about this choice value table
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(TBL_DTS_FIELD_VALUE_TABLES);
            sql.AddUpdateSet(FLD_DEPENDENT_TABLE, dependentTable);
            sql.AddEqualCondition(FLD_SRC_TBL_NAME, SourceTableName);
            sql.AddEqualCondition(FLD_DS_TYPE, (int)DSType);
            MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + sql + " in " + defDatastore.DatabaseName);
            defDatastore.ExecuteNonQuery(sql);
          }
        }
        else
        {
          MqEventLog.LogWarning("ChoiceTable.RegisterInDB, Table tblDtsFieldValueTables doesn't exist in " + defDatastore.DatabaseName + " when registering " + SourceTableName + " (" + DSType + ")");
        }
      }
      catch (Exception e) { MqEventLog.LogError(e); }
    }

    public static string ConvertEnumToName(object enumObject)
    {
      System.Type type = enumObject.GetType();
      // Unboxes the enum to int, so the enum must have an int underlying type.
      return ConvertEnumToName(type, (int)enumObject);
    }

    /// <summary>
    /// Example: "In_Progress" becomes "In Progress" and "Open__Closed" becomes "Open/Closed".
    /// Double underscores are replaced first, because otherwise each of them would turn into two
    /// spaces. For a value the enum does not define, Enum.GetName returns null and the Replace call
    /// throws.
    /// </summary>
    public static string ConvertEnumToName(System.Type enumType, int enumValue)
    {
      string name = Enum.GetName(enumType, enumValue).Replace("__", "/");
      name = name.Replace('_', ' ');
      return name;
    }

    /// <summary>
    /// Returns the latest Last_Imported_Date, passed through MqCenUtils.IfNullDate; there is no
    /// try/catch, so a query failure, such as a table without that column, reaches the caller.
    /// </summary>
    public DateTime GetLatestImportedTS()
    {
      DateTime ts = DateTime.MinValue;
      SQLStatementBuilder sqlTs = new SQLStatementBuilder();
      sqlTs.Select("Last_Imported_Date", SourceTableName, 1);
      sqlTs.OrderBy("Last_Imported_Date", OrderDirection.Descending);
      ts = MqCenUtils.IfNullDate(ChoicesDataStore.ExecuteScalar(sqlTs));
      return ts;
    }
  }
}
