namespace CyneZo
{
    /// <summary>
    /// The values of text fields.
    /// </summary>
    public static class DtsField_Text
    {
        /// <summary>
        /// Whether two values of a text field are the same: compared trimmed and without case, null
        /// the same as "".
        /// </summary>
        public static bool Equal(string value1, string value2)
        {
            return string.Equals((value1 ?? "").Trim(), (value2 ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
