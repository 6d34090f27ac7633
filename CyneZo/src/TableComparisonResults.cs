/*
 * Tally of changed rows plus the IDs of rows with no match.
 */
using System.Collections.Generic;

namespace CyneZo {
    public class TableComparisonResults {
        public int ChangedCount {
            get; set;
        }
        public List<string> IDsNotFound {
            get; set;
        } = new List<string>();
    }
}
