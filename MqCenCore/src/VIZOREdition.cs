using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The edition of the program and its options, as the licence database (the session's License
    /// data store, table tblEdition: tEdition, tOptions separated by ';') says. Without a licence
    /// that says one, the edition is None and there are no options.
    /// </summary>
    public class VIZOREdition
    {
        public enum EditionEnum
        {
            None = 0,
            Enterprise = 1,
            Parks = 2
        }

        public enum EditionOptionsEnum
        {
            Server = 1,
            Service = 2
        }

        public EditionEnum Edition { get; private set; } = EditionEnum.None;
        public List<EditionOptionsEnum> Options { get; } = new List<EditionOptionsEnum>();

        public static VIZOREdition Load(MqCensusSessionCore session)
        {
            VIZOREdition edition = new VIZOREdition();
            VNDataStore licence = session.DataStore(VNDataStore.DataStoreType.License);
            if (licence == null)
            {
                return edition;
            }
            try
            {
                VNDataRow row = licence.GetRow("SELECT TOP 1 [tEdition], [tOptions] FROM [tblEdition]");
                if (row != null && Enum.TryParse(row.Get("tEdition"), true, out EditionEnum name))
                {
                    edition.Edition = name;
                }
                foreach (string option in (row?.Get("tOptions") ?? "").Split(';'))
                {
                    if (Enum.TryParse(option.Trim(), true, out EditionOptionsEnum value))
                    {
                        edition.Options.Add(value);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return edition;
        }
    }
}
