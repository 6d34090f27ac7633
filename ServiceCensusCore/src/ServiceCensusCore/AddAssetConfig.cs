using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqCenCore;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore
{
    /// <summary>
    /// The settings of the add-assets page, kept in the configuration record of that view
    /// (VNView.ViewType.AddAssets): the captions of the fields it asks for (AddAssetsFields) and of
    /// those whose value differs for each asset (AddAssetsUniqueFields). The fields it may ask for are
    /// the visible fields of the assets project's records, the unique ones among them its text fields.
    /// </summary>
    public class AddAssetConfig
    {
        private readonly MqCensusSessionCore _session;

        public AddAssetConfig(MqCensusSessionCore session)
        {
            _session = session;
        }

        public AddAssetSettings Settings { get; private set; } = new AddAssetSettings();

        public void Load()
        {
            AddAssetSettings settings = new AddAssetSettings();
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Resources);
            if (assets != null)
            {
                List<Field> possible = assets.Fields.List.Where(f => f.Visible && f.Table == assets.MainDataTable).ToList();
                settings.AllPossibleFields = possible.Select(Simple).ToList();
                settings.AllPossibleUniqueFields = possible.Where(f => f.DataType == DataType.Text).Select(Simple).ToList();
            }
            DtsRecord record = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems)?.Records.GetRecord((int)VNView.ViewType.AddAssets);
            if (record != null)
            {
                List<string> selected = record.GetFieldValueMC(ConfigurationItem.DtsFields.AddAssetsFields).Values;
                List<string> unique = record.GetFieldValueMC(ConfigurationItem.DtsFields.AddAssetsUniqueFields).Values;
                settings.SelectedPossibleFields = settings.AllPossibleFields.Where(f => selected.Contains(f.Caption)).ToList();
                settings.SelectedUniqueFields = settings.AllPossibleUniqueFields.Where(f => unique.Contains(f.Caption)).ToList();
            }
            Settings = settings;
        }

        private static FieldSimple Simple(Field field)
        {
            return new FieldSimple { ID = field.ID, Caption = field.Caption == "" ? field.Name : field.Caption };
        }
    }
}
