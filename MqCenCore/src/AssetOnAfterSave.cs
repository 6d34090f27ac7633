using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// What follows when an asset is saved with a new status.
    /// </summary>
    public static class AssetOnAfterSave
    {
        /// <summary>
        /// A lost asset's device is to be disabled: the action disable is queued on the asset (its
        /// ToDoActions), for the system that manages the device to carry out; newValues, with it, are
        /// saved to the asset. False when it was queued already or the save failed.
        /// </summary>
        public static bool OnAfterSave_ToLost(FieldValueCollection newValues, Asset asset)
        {
            MultiChoiceValues actions = new MultiChoiceValues(asset.DtsRecAsset.GetFieldValueS(Asset.DtsFields.ToDoActions));
            if (actions.Values.Contains(Asset.Action.disable.ToString()))
            {
                return false;
            }
            actions.Add(Asset.Action.disable.ToString());
            newValues.Add(Asset.DtsFields.ToDoActions, actions.GetValue(), "The asset is lost: its device is to be disabled.");
            MqEventLog.LogInformation("The lost asset " + asset.ID + " (SN " + asset.SerialNumber + ") is to be disabled.");
            return asset.DtsRecAsset.Update(newValues);
        }
    }
}
