using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An asset to be made or updated by an import: its values (AdditionalData), which the
    /// properties read and write.
    /// </summary>
    public class AssetBase
    {
        /// <summary>
        /// Fields that the importers of devices fill.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Source_Enrollment_Time = Asset.DtsFields.Source_Enrollment_Time;
            public static readonly DeclaredDtsField Managed = Asset.DtsFields.Managed;
            public static readonly DeclaredDtsField Manufacturer = Asset.DtsFields.Manufacturer;
            public static readonly DeclaredDtsField Model = Asset.DtsFields.Model;
            public static readonly DeclaredDtsField Last_Imported_Date = Asset.DtsFields.Last_Imported_Date;
            public static readonly DeclaredDtsField LastActiveTime = Asset.DtsFields.LastActiveTime;
            public static readonly DeclaredDtsField Is_Virtual = new DeclaredDtsField(90, "Is_Virtual");
            public static readonly DeclaredDtsField Assignee_Category = new DeclaredDtsField(91, "Assignee_Category");
            public static readonly DeclaredDtsField Domain_Name = new DeclaredDtsField(92, "Domain_Name");
        }

        /// <summary>
        /// The asset types (records of the assets project) the importers of devices give.
        /// </summary>
        public static class AssetTypes
        {
            public const int Desktop = 2;
            public const int Tablet = 3;
        }

        public AssetBase(VNProject assetsProject)
        {
            AdditionalData = new FieldValueCollection(assetsProject);
        }

        /// <summary>
        /// An asset of the project with the record's values of the fields.
        /// </summary>
        public AssetBase(DtsRecord record, params DeclaredDtsField[] fields) : this(record.Project)
        {
            ID = record.ID;
            AdditionalData.Add(record.GetMultipleFieldValues(new[] { Asset.DtsFields.Name, Asset.DtsFields.SerialNumber, Asset.DtsFields.ExternalID, Asset.DtsFields.AssetType }.Concat(fields).ToArray()));
        }

        public int ID { get; set; }
        public FieldValueCollection AdditionalData { get; }

        public string Name { get => Get(Asset.DtsFields.Name); set => AdditionalData.Add(Asset.DtsFields.Name, value); }
        public string SerialNumber { get => Get(Asset.DtsFields.SerialNumber); set => AdditionalData.Add(Asset.DtsFields.SerialNumber, value); }
        public string AssetTag { get => Get(Asset.DtsFields.AssetTag); set => AdditionalData.Add(Asset.DtsFields.AssetTag, value); }
        public string ExternalID { get => Get(Asset.DtsFields.ExternalID); set => AdditionalData.Add(Asset.DtsFields.ExternalID, value); }
        public string PrimaryUser { get => Get(Asset.DtsFields.Primary_User); set => AdditionalData.Add(Asset.DtsFields.Primary_User, value); }
        public string Notes { get => Get(Asset.DtsFields.Notes); set => AdditionalData.Add(Asset.DtsFields.Notes, value); }
        public int AssetType { get => AdditionalData.GetValueL(Asset.DtsFields.AssetType); set => AdditionalData.Add(Asset.DtsFields.AssetType, value); }
        public int AllocatedToPerson { get => AdditionalData.GetValueL(Asset.DtsFields.Allocated_To_Person); set => AdditionalData.Add(Asset.DtsFields.Allocated_To_Person, value); }
        public int Location { get => AdditionalData.GetValueL(Asset.DtsFields.Location); set => AdditionalData.Add(Asset.DtsFields.Location, value); }
        public int AssetClass => AdditionalData.GetValueL(Asset.DtsFields.AssetClass);
        public int IntegrationSource => AdditionalData.GetValueL(Asset.DtsFields.IntegrationSource);

        /// <summary>
        /// The users seen on the asset, saved in RecentUsers (separated by ';').
        /// </summary>
        public RecentUserList RecentUsers => new RecentUserList(this);

        private string Get(DeclaredDtsField field)
        {
            return AdditionalData.GetValueS(field);
        }

        public class RecentUserList
        {
            private readonly AssetBase _asset;

            public RecentUserList(AssetBase asset)
            {
                _asset = asset;
            }

            public void Add(string user)
            {
                MultiChoiceValues users = new MultiChoiceValues(_asset.Get(Asset.DtsFields.RecentUsers));
                if (!string.IsNullOrWhiteSpace(user))
                {
                    users.Add(user.Trim());
                }
                _asset.AdditionalData.Add(Asset.DtsFields.RecentUsers, users.GetValue());
            }
        }
    }

    /// <summary>
    /// Makes assets in an assets project.
    /// </summary>
    public class AssetCreator
    {
        private readonly VNProject _project;

        public AssetCreator(VNProject assetsProject)
        {
            _project = assetsProject;
        }

        /// <summary>
        /// Makes an asset of the type with the values; an asset with no class gets class 0. Its ID,
        /// or 0 with the reason in results when it could not be made.
        /// </summary>
        public int Create(int assetType, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults results)
        {
            results = new UpdatableDtsRecord.UpdateResults();
            FieldValueCollection toSave = UpdatableDtsRecord.PrepareValues(_project, values);
            toSave.Add(Asset.DtsFields.AssetType, assetType);
            toSave.Add(Asset.DtsFields.UsageType, (int)Asset.UsageEnum.Asset);
            if (toSave.Get(Asset.DtsFields.AssetClass) == null)
            {
                toSave.Add(Asset.DtsFields.AssetClass, 0);
            }
            int id = _project.Records.Create(toSave);
            results.Message = id > 0 ? "Asset " + id + " made." : "The asset " + toSave.GetValueS(Asset.DtsFields.Name) + " could not be saved.";
            return id;
        }
    }
}
