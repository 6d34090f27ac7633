using System;
using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Imports the computers and the mobile devices of one JAMF rule as assets, each kind through
    /// the import process with its converter, and saves the rule's totals and last run.
    /// </summary>
    public class JAMFAssetImporter
    {
        private readonly VNProject _assetProject;
        private readonly ImportRule _rule;
        private JAMFProvider _provider;

        public JAMFAssetImporter(VNProject assetProject, ImportRule rule)
        {
            _assetProject = assetProject;
            _rule = rule;
            _rule.InitializeImport(false);
            // The rule's EntitiesToSynchronize: Desktop (or 1) for the computers, Mobile Phone (or 2)
            // for the mobile devices.
            Entities = rule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize).Values
                .Select(v => v == "Desktop" ? (int)ImportRule.ImportEntityAssetTypes.Computers : v == "Mobile Phone" ? (int)ImportRule.ImportEntityAssetTypes.Devices : v.IfNullL())
                .Where(e => e > 0).Distinct().ToList();
        }

        /// <summary>
        /// The kinds of assets the rule synchronizes (ImportRule.ImportEntityAssetTypes values).
        /// </summary>
        public IEnumerable<int> Entities { get; }

        private JAMFProvider Provider => _provider ?? (_provider = new JAMFProvider(_rule));

        public void ImportComputers()
        {
            Import("JAMF computers", () => Provider.GetComputers(_rule), computers => computers.List, session => new JAMFComputerConverter(session, _rule));
        }

        public void ImportDevices()
        {
            Import("JAMF mobile devices", () => Provider.GetDevices(_rule), devices => devices.List, session => new DeviceConverter(session, _rule));
        }

        /// <summary>
        /// Reads the source's list and imports it, all in one page; then saves the rule's totals and
        /// last run. Errors are logged.
        /// </summary>
        private void Import<S, U>(string what, Func<U> read, Func<U, List<S>> list, Func<MqCensusSessionCore, IExternalEntityConverter<S, AssetBase, U>> converter) where U : class
        {
            try
            {
                U source = read();
                List<S> items = source == null ? null : list(source);
                if (items != null)
                {
                    new ImportProcess<S, AssetBase, U>(_assetProject, _rule, new ImportProcessParameters { FirstLogHeader = what + ": " + items.Count, EstimatedTotalToProcess = items.Count })
                        .Import(null, ref source, converter(_assetProject.Session));
                }
                _rule.FinalizeImport(1);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Converts the mobile devices, all in one page, into tablets matched by their UDID.
        /// </summary>
        private class DeviceConverter : AssetConverter<JAMFDevice, JAMFDevices>
        {
            private readonly MqCensusSessionCore _session;

            public DeviceConverter(MqCensusSessionCore session, ImportRule rule) : base(session, rule)
            {
                _session = session;
            }

            public override bool FillSpecificData(JAMFDevice device, AssetBase asset)
            {
                asset.AssetType = AssetBase.AssetTypes.Tablet;
                asset.ExternalID = device.udid;
                asset.Name = device.name;
                asset.SerialNumber = device.serial_number;
                asset.AdditionalData.Add(Asset.DtsFields.ComputerName, device.device_name);
                asset.AdditionalData.Add(Asset.DtsFields.Model, device.model);
                asset.AdditionalData.Add(Asset.DtsFields.MAC_Address, device.wifi_mac_address);
                asset.AdditionalData.Add(Asset.DtsFields.Managed, device.managed ? YesNo.Values.yes : YesNo.Values.no);
                UserAccount user = string.IsNullOrEmpty(device.username) ? null : _session.UserAccounts.FirstWithAnyKey(device.username, UserAccount.SecurityType.all);
                if (user != null)
                {
                    asset.PrimaryUser = user.ID.ToString();
                    asset.AllocatedToPerson = user.ID;
                }
                return true;
            }

            public override string GetCommonID(JAMFDevice device)
            {
                return device.udid;
            }

            public override bool GetPageToImport(object param1, ref JAMFDevices param2, ref IList<JAMFDevice> nextPageToImport)
            {
                nextPageToImport = param2?.List;
                return nextPageToImport != null;
            }

            public override bool AfterPageImport(object param1, ref JAMFDevices param2)
            {
                return false;
            }
        }
    }
}
