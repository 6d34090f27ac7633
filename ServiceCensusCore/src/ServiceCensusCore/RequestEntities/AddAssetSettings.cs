using System.Collections.Generic;

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>
    /// The settings of the add-assets page: the fields it may ask for and those it does, and of those
    /// the ones whose value differs for each asset added.
    /// </summary>
    public class AddAssetSettings
    {
        public List<FieldSimple> AllPossibleFields { get; set; } = new List<FieldSimple>();
        public List<FieldSimple> SelectedPossibleFields { get; set; } = new List<FieldSimple>();
        public List<FieldSimple> AllPossibleUniqueFields { get; set; } = new List<FieldSimple>();
        public List<FieldSimple> SelectedUniqueFields { get; set; } = new List<FieldSimple>();
    }
}
