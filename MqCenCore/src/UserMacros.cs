namespace MqCenCore
{
    /// <summary>
    /// The values a user field can hold in place of a user: macros with IDs below 1, which name no
    /// user account.
    /// </summary>
    public static class UserMacros
    {
        public class UserMacro
        {
            public UserMacro(int id, string name)
            {
                ID = id;
                Name = name;
            }

            public int ID { get; }
            public string Name { get; }
        }

        /// <summary>No user.</summary>
        public static readonly UserMacro None = new UserMacro(-1, "<None>");
    }
}
