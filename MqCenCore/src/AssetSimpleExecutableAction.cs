using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// An action asked for on an asset (a value of its ToDoActions field), to be carried out by the
    /// system that manages the device.
    /// </summary>
    public class AssetSimpleExecutableAction
    {
        public AssetSimpleExecutableAction(Asset asset, Asset.Action actionType)
        {
            Asset = asset;
            ActionType = actionType;
        }

        public Asset Asset { get; }
        public Asset.Action ActionType { get; }

        public bool IsPotentiallyDamaging => ListPotentiallyDamaging().Contains(ActionType);

        /// <summary>
        /// The actions that can't be undone from the program: those that take the device out of
        /// management (deprovisioning, for whatever reason) and those that erase what is on it.
        /// </summary>
        public static IEnumerable<Asset.Action> ListPotentiallyDamaging()
        {
            return new[]
            {
                Asset.Action.different_model_replacement, Asset.Action.retiring_device, Asset.Action.same_model_replacement,
                Asset.Action.upgrade_transfer, Asset.Action.remote_powerwash, Asset.Action.wipe_users
            };
        }
    }
}
