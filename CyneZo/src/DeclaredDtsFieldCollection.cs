/*
 * Turns an array of declared fields into an array of their names, in order.
 */
using System.Linq;

namespace CyneZo
{
    public class DeclaredDtsFieldCollection
    {
        public static string[] GetFieldNames(DeclaredDtsField[] fields)
        {
            return fields.Select(f => f.Name).ToArray();
        }
    }
}
