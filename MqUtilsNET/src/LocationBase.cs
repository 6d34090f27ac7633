using System.Linq;

namespace MqUtilsNET
{
    /// <summary>
    /// A place by its levels, from the country down to a part of a room.
    /// </summary>
    public class LocationBase
    {
        public string Country { get; set; } = "";
        public string City { get; set; } = "";
        public string Building_School { get; set; } = "";
        public string Floor { get; set; } = "";
        public string Room { get; set; } = "";
        public string RoomSubLocation { get; set; } = "";

        /// <summary>
        /// A location given as text: a single name is a building or school; a path whose parts are
        /// separated by '/', '\' or '>' gives the levels from the country down, a level left empty
        /// where it is not known: "USA/Boston/North High/2/201" is country USA, city Boston, building
        /// North High, floor 2, room 201; "//North High" is building North High.
        /// </summary>
        public static LocationBase ParseLocation(string location)
        {
            string[] parts = (location ?? "").Trim().TrimEnd('/', '\\', '>').Split('/', '\\', '>').Select(p => p.Trim()).ToArray();
            LocationBase parsed = new LocationBase();
            if (parts.Length == 1 && parts[0] != "")
            {
                parsed.Building_School = parts[0];
            }
            else if (parts.Length > 1)
            {
                string Part(int i) => i < parts.Length ? parts[i] : "";
                parsed.Country = Part(0);
                parsed.City = Part(1);
                parsed.Building_School = Part(2);
                parsed.Floor = Part(3);
                parsed.Room = Part(4);
                parsed.RoomSubLocation = Part(5);
            }
            return parsed;
        }
    }
}
