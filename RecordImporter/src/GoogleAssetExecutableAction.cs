using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// An action asked for on a Google device, which the Google integration may block: the rule's
    /// BlockAfter is how many potentially damaging actions one run of the pending actions carries
    /// out (0, unset, for no limit); a negative value blocks them all, as the rule is once it has
    /// warned of a block.
    /// </summary>
    public class GoogleAssetExecutableAction : AssetSimpleExecutableAction
    {
        public GoogleAssetExecutableAction(Asset asset, Asset.Action actionType) : base(asset, actionType)
        {
        }

        /// <summary>
        /// Whether the action may run now; countAlreadyAllowed counts the potentially damaging actions
        /// this run has allowed, and grows with this one when it is allowed.
        /// </summary>
        public bool IsAllowedToRun(ImportRule importRule, ref int countAlreadyAllowed)
        {
            if (!IsPotentiallyDamaging)
            {
                return true;
            }
            int blockAfter = importRule.ConfigurationItem.BlockAfter;
            bool allowed = blockAfter == 0 || (blockAfter > 0 && countAlreadyAllowed < blockAfter);
            if (allowed)
            {
                countAlreadyAllowed++;
            }
            MqEventLog.LogInformation($"The action {ActionType} on asset {Asset.ID} is {(allowed ? "" : "NOT ")}allowed: {countAlreadyAllowed} potentially damaging actions allowed so far, the rule blocks after {blockAfter}.");
            return allowed;
        }
    }
}
