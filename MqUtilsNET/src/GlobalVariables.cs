using System;
using System.Collections;

namespace MqUtilsNET
{
    /// <summary>
    /// Values that a program sets once at its start (connection strings, switches read from the
    /// settings) and its parts read later, by name without case. A name never set reads as null.
    /// </summary>
    public static class GlobalVariables
    {
        public static Hashtable Variables { get; } = Hashtable.Synchronized(new Hashtable(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// The value as text, "" when it was never set.
        /// </summary>
        public static string Get(string name)
        {
            return MqCenUtils.IfNull(Variables[name]);
        }

        public static void Set(string name, object value)
        {
            Variables[name] = value;
        }
    }
}
