using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Checks assets, found by a key in one of the key fields, out to a person or back in, with
    /// further values ("ID=value;ID=value") written on each. An asset checked out to a person who
    /// already has one of its type is handled as the assignment limit action says.
    /// </summary>
    public class AssetCheckInOut
    {
        public enum CheckInOutOperationEnum
        {
            CheckOut = 1,
            CheckIn = 2,
            Up = 3
        }

        private readonly VNProject _project;
        private readonly int[] _keyFields;
        private readonly int _viewID;
        private readonly Asset.ActionOnAssignmentLimitEnum _actionOnLimit;
        private readonly string _fieldValues;

        public AssetCheckInOut(VNProject project, int[] keyFields, int viewID, Asset.ActionOnAssignmentLimitEnum actionOnLimit, string fieldValues)
        {
            _project = project;
            _keyFields = keyFields;
            _viewID = viewID;
            _actionOnLimit = actionOnLimit;
            _fieldValues = fieldValues;
        }

        /// <summary>
        /// Checks the asset with the key out to assignTo, or in (CheckIn, Up); with apply unset only
        /// tells what would stop it. False, with the reason added to errors, when it can't be done.
        /// </summary>
        public bool CheckInOut(CheckInOutOperationEnum operation, string key, int assignTo, bool apply, List<string> errors)
        {
            DtsRecord record = _project.Records.GetRecordWithKeyMatchInField(key, _keyFields);
            if (record == null)
            {
                errors.Add(key + ": there is no such asset.");
                return false;
            }
            FieldValueCollection values = record.FieldValuesToSave();
            values.Add(_fieldValues);
            if (operation == CheckInOutOperationEnum.CheckOut)
            {
                if (assignTo <= 0)
                {
                    errors.Add(key + ": nobody to check it out to.");
                    return false;
                }
                int type = record.GetFieldValueL(Asset.DtsFields.AssetType);
                bool hasOne = type > 0 && new UserAccount(_project.Session, assignTo).GetAssignedAssetIDs(type).Any(id => id != record.ID);
                if (hasOne && _actionOnLimit != Asset.ActionOnAssignmentLimitEnum.Allow)
                {
                    errors.Add(key + ": the person already has an asset of this type.");
                    if (_actionOnLimit == Asset.ActionOnAssignmentLimitEnum.Refuse)
                    {
                        return false;
                    }
                }
                if (apply)
                {
                    new AssetAllocator(_project).Allocate(record.ID, assignTo);
                }
            }
            else
            {
                values.Add(Asset.DtsFields.Allocated_To_Person, assignTo > 0 ? (object)assignTo : null);
            }
            return !apply || record.Update(values);
        }
    }

    /// <summary>
    /// An asset that holds others (a cart or box): the assets whose CartContainer is it.
    /// </summary>
    public class Container
    {
        public Container(DtsRecord record)
        {
            Record = record;
        }

        public DtsRecord Record { get; }
    }

    public static class CuratorTemplate
    {
        /// <summary>
        /// The template of the projects that keep what assets hold (containers and their contents).
        /// </summary>
        public const VNProject.ProjTemplate THIS_TEMPLATE = VNProject.ProjTemplate.AssetManagement;
    }

    /// <summary>
    /// Keeps an assets project's records sound.
    /// </summary>
    public class ResourcesSetupData
    {
        private readonly VNProject _project;

        public ResourcesSetupData(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Deletes the empty records: those without a usage type and without a name, serial number
        /// or asset tag (records whose making was broken off).
        /// </summary>
        public void DeleteInvalidAssets()
        {
            List<string> columns = new[] { Asset.DtsFields.UsageType, Asset.DtsFields.Name, Asset.DtsFields.SerialNumber, Asset.DtsFields.AssetTag }
                .Select(f => _project.Fields.GetField(f)?.Name).Where(n => n != null).ToList();
            if (columns.Count > 0)
            {
                SQLStatementBuilder where = new SQLStatementBuilder();
                foreach (string column in columns)
                {
                    where.AndToWhere_Simple("(" + MqCenUtils.BracketString(column) + " IS NULL OR " + MqCenUtils.BracketString(column) + " = '')");
                }
                int[] ids = _project.Records.GetIDs(where);
                List<string> errors = new List<string>();
                if (ids.Length > 0 && _project.Records.Delete(ids, ref errors))
                {
                    MqEventLog.LogInformation("Deleted " + ids.Length + " empty records of " + _project.Name);
                }
            }
        }
    }
}
