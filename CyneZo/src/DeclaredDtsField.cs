namespace CyneZo
{
    /// <summary>
    /// A field known to the code by its ID and its column name.
    /// </summary>
    public class DeclaredDtsField
    {
        public DeclaredDtsField(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }

        public static explicit operator int(DeclaredDtsField field)
        {
            return field.ID;
        }
        /// <summary>
        /// The field's global ID, the same in every project: its column name.
        /// </summary>
        public string GID => Name;
    }
}
