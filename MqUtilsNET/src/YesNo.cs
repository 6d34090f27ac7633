namespace MqUtilsNET
{
    public static class YesNo
    {
        /// <summary>
        /// A yes/no setting; the spellings callers use share a value.
        /// </summary>
        public enum Values
        {
            no = 0,
            No = 0,
            yes = 1,
            Yes = 1
        }
    }
}
