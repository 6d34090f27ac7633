/*
 * Describes one index over a table: its name, its column names, and whether it is primary or
 * unique.
 */
using System.Collections.Generic;

namespace CyneZo
{
    public class FieldIndexInfo
    {
        public string Name { get; set; }
        public List<string> Columns { get; } = new List<string>();
        public bool IsPrimary { get; set; }
        public bool IsUnique { get; set; }
    }
}
