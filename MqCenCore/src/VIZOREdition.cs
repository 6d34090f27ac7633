using System.Collections.Generic;

namespace MqCenCore
{
    /// <summary>
    /// The edition of the program and its options: what the product's licence grants. That licence
    /// can't be had or read here, so the edition is None and there are no options, always, as for a
    /// program without a licence; no row, file or setting gives another.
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

        public EditionEnum Edition { get; } = EditionEnum.None;
        public List<EditionOptionsEnum> Options { get; } = new List<EditionOptionsEnum>();

        public static VIZOREdition Load(MqCensusSessionCore session)
        {
            return new VIZOREdition();
        }
    }
}
