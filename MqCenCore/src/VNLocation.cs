using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A place: a row of tblLocations in the definitions database (the choices of the Location
    /// fields), in a tree from countries down (nParentID), known also by a short name and aliases
    /// (Alias_ columns).
    /// </summary>
    public class VNLocation
    {
        public const string TBL_LOCATIONS = "tblLocations";

        public enum LevelEnum
        {
            LEVEL_LOCATION_UNASSIGNED = 0,
            Country = 1, LEVEL_COUNTRY = 1,
            LEVEL_CITY = 2,
            LEVEL_LOCATION = 3,
            LEVEL_FLOOR = 4,
            LEVEL_ROOM = 5,
            LEVEL_ROOM_SUBLOCATION = 6
        }

        private readonly MqCensusSessionCore _session;

        public VNLocation(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The location with that ID; one that doesn't exist keeps the ID with no values.
        /// </summary>
        public VNLocation(MqCensusSessionCore session, int id) : this(session)
        {
            ID = id;
            VNDataRow row = id > 0 ? DataStore(session).GetRow("SELECT * FROM [" + TBL_LOCATIONS + "] WHERE [nID] = @p0", id) : null;
            if (row != null)
            {
                Load(row);
            }
        }

        internal VNLocation(MqCensusSessionCore session, VNDataRow row) : this(session)
        {
            Load(row);
        }

        private void Load(VNDataRow row)
        {
            ID = row.GetL("nID");
            Name = row.Get("tName");
            ShortName = row.Get("tShortName");
            Level = (LevelEnum)row.GetL("nLevel");
            ParentID = row.GetL("nParentID");
            Country = row.Get("tCountry");
            City = row.Get("tCity");
            Status = (Role.Status)row.GetL("nStatus");
        }

        internal static VNDataStore DataStore(MqCensusSessionCore session)
        {
            return session.DataStore(VNDataStore.DataStoreType.cenDef);
        }

        public int ID { get; private set; }
        public string Name { get; set; } = "";
        public string ShortName { get; set; } = "";
        public LevelEnum Level { get; set; }
        public int ParentID { get; private set; }
        public string Country { get; set; } = "";
        public string City { get; set; } = "";
        public Role.Status Status { get; set; } = Role.Status.Active;

        public void SetParentID(int parentID)
        {
            ParentID = parentID;
        }

        /// <summary>
        /// Saves the location as a new one (named by its short name when it has no name); its new ID.
        /// </summary>
        public int Add()
        {
            Name = Name == "" ? ShortName : Name;
            VNDataStore ds = DataStore(_session);
            ID = MqCenUtils.IfNullL(ds.ExecuteScalar("SELECT MAX([nID]) FROM [" + TBL_LOCATIONS + "]")) + 1;
            ds.ExecuteNonQuery("INSERT INTO [" + TBL_LOCATIONS + "] ([nID], [tName], [tShortName], [nLevel], [nParentID], [tCountry], [tCity], [nStatus]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", -1,
                ID, Name, ShortName, (int)Level, ParentID, Country, City, (int)Status);
            MqEventLog.LogInformation("Added the location " + ResolveFullName() + " (" + ID + ")");
            return ID;
        }

        /// <summary>
        /// The names from the country down to this location: USA/Boston/North High.
        /// </summary>
        public string ResolveFullName()
        {
            List<string> names = new List<string>();
            VNLocation location = this;
            for (int depth = 0; location != null && location.Name != "" && depth < 10; depth++)
            {
                names.Insert(0, location.Name);
                location = location.ParentID > 0 ? new VNLocation(_session, location.ParentID) : null;
            }
            return string.Join("/", names);
        }

        /// <summary>
        /// The names from the country down to that level: 3, the schools' level, gives
        /// USA/Boston/North High for the school and for a room in it.
        /// </summary>
        public string ResolveFullName(int level)
        {
            return string.Join("/", ResolveFullName().Split('/').Take(level));
        }

        /// <summary>
        /// A short name for the name at the level: a country's two-letter code when the name is a
        /// country's (United States gives US), else the initials of its words (North High gives NH).
        /// </summary>
        public static string ParseShortName(string name, LevelEnum level)
        {
            string text = (name ?? "").Trim();
            if (level == LevelEnum.Country)
            {
                RegionInfo region = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => { try { return new RegionInfo(c.Name); } catch (ArgumentException) { return null; } })
                    .FirstOrDefault(r => r != null && (string.Equals(r.EnglishName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(r.TwoLetterISORegionName, text, StringComparison.OrdinalIgnoreCase)));
                if (region != null)
                {
                    return region.TwoLetterISORegionName;
                }
            }
            string[] words = text.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 1 ? string.Concat(words.Select(w => char.ToUpperInvariant(w[0]))) : text;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The locations of a session, found by their keys (ID, name, short name, alias or path, compared
    /// without case) and made from paths.
    /// </summary>
    public class VNLocationCollection
    {
        /// <summary>
        /// The columns of an import file that give a location's levels, from the country down.
        /// </summary>
        public static readonly string[] LevelColumns = { "Country", "City", "Building", "Floor", "Room", "Room Sub-location" };

        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public List<VNLocation> List { get; private set; } = new List<VNLocation>();

        public void LoadAll()
        {
            List = Find("1 = 1").ToList();
        }

        private IEnumerable<VNLocation> Find(string condition, params object[] values)
        {
            DataTable rows = VNLocation.DataStore(_session).ExecuteQuery("SELECT * FROM [" + VNLocation.TBL_LOCATIONS + "] WHERE " + condition + " ORDER BY [nLevel], [nID]", values).Tables[0];
            return rows.Rows.Cast<DataRow>().Select(r => new VNLocation(_session, new VNDataRow(r)));
        }

        private string AnyName(string parameter)
        {
            List<string> columns = new List<string> { "tName", "tShortName" };
            columns.AddRange(VNLocation.DataStore(_session).GetTable(VNLocation.TBL_LOCATIONS).ColumnNames().Where(c => c.StartsWith(ChoiceTable.FLD_ALIAS_PREFIX, StringComparison.OrdinalIgnoreCase)));
            return "(" + string.Join(" OR ", columns.Select(c => "UPPER(" + MqCenUtils.BracketString(c) + ") = UPPER(" + parameter + ")")) + ")";
        }

        public VNLocation Get(int id)
        {
            return Find("[nID] = @p0", id).FirstOrDefault();
        }

        /// <summary>
        /// By ID, name, short name, alias or full path (USA/Boston/North High, among the locations
        /// of its last name); a path with a blank level (USA//North High, /Boston/North High) gives the
        /// location of its last named level, walked as FindBestMatchFromExternalLocation walks it. Null
        /// when none matches.
        /// </summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            string text = (key ?? "").Trim();
            if (text == "")
            {
                return null;
            }
            VNLocation match = (int.TryParse(text, out int id) ? Get(id) : null) ?? Find(AnyName("@p0"), text).FirstOrDefault();
            if (match != null || !text.Contains("/"))
            {
                return match;
            }
            if (!text.Contains("//") && !text.StartsWith("/"))
            {
                return Find(AnyName("@p0"), text.Split('/').Last().Trim()).FirstOrDefault(l => string.Equals(l.ResolveFullName(), text, StringComparison.OrdinalIgnoreCase));
            }
            string[] levels = Levels(LocationBase.ParseLocation(text), out int[] named);
            match = Deepest(levels, named, 0, null, out int depth);
            return depth == named.Length ? match : null;
        }

        public VNLocation GetByShortName(string shortName, VNLocation parent)
        {
            return Find("UPPER([tShortName]) = UPPER(@p0)" + (parent != null ? " AND [nParentID] = @p1" : ""), (shortName ?? "").Trim(), parent?.ID ?? 0).FirstOrDefault();
        }

        /// <summary>
        /// The locations of that name (or alias) under the parent (anywhere without one).
        /// </summary>
        private IEnumerable<VNLocation> FindInLevel(string name, VNLocation parent, bool activeOnly = false)
        {
            return Find(AnyName("@p0") + (parent != null ? " AND [nParentID] = @p1" : "") + (activeOnly ? " AND [nStatus] = @p2" : ""), (name ?? "").Trim(), parent?.ID ?? 0, (int)Role.Status.Active);
        }

        /// <summary>
        /// The location of that name (or alias) under the parent (anywhere without one); when there is
        /// none and create is set, a new one is made at the level given, else one level below the
        /// parent (a location of level LEVEL_LOCATION without one). The field is the one the location is for.
        /// </summary>
        public VNLocation FindMatchOrCreateInLevel(string name, VNLocation parent, Field field, bool create, bool activeOnly = false, VNLocation.LevelEnum? level = null)
        {
            string text = (name ?? "").Trim();
            if (text == "")
            {
                return null;
            }
            VNLocation match = FindInLevel(text, parent, activeOnly).FirstOrDefault();
            if (match == null && create)
            {
                match = new VNLocation(_session)
                {
                    Name = text,
                    Level = level ?? (parent != null ? parent.Level + 1 : VNLocation.LevelEnum.LEVEL_LOCATION),
                    Country = parent?.Level == VNLocation.LevelEnum.Country ? parent.Name : parent?.Country ?? "",
                    City = parent?.Level == VNLocation.LevelEnum.LEVEL_CITY ? parent.Name : parent?.City ?? ""
                };
                match.ShortName = VNLocation.ParseShortName(text, match.Level);
                match.SetParentID(parent?.ID ?? 0);
                match.Add();
            }
            return match;
        }

        /// <summary>
        /// The deepest of the location's levels that is found, going down from the country, which is
        /// looked for among the roots (where a name is there more than once, down the one that holds
        /// the most of the next levels); a first level below the country, or a location that names a
        /// building only, is looked for anywhere. Missing levels are made below it when create is set,
        /// each at its column's level (a country at 1, a building at 3).
        /// </summary>
        public VNLocation FindBestMatchFromExternalLocation(LocationBase location, Field field, bool create = false)
        {
            string[] levels = Levels(location, out int[] named);
            if (named.Length == 1 && !string.IsNullOrWhiteSpace(location.Building_School))
            {
                return FirstWithAnyKey(location.Building_School) ?? FindMatchOrCreateInLevel(location.Building_School, null, field, create);
            }
            VNLocation best = Deepest(levels, named, 0, null, out int depth);
            for (; create && depth < named.Length; depth++)
            {
                // A country not found is made among the roots (under no location's ID), not matched to a city of its name.
                best = FindMatchOrCreateInLevel(levels[named[depth]], best ?? (named[0] == 0 ? new VNLocation(_session) : null), field, true, level: (VNLocation.LevelEnum)(named[depth] + 1));
            }
            return best;
        }

        /// <summary>
        /// The location's levels, from the country down; named gives the indexes of those that aren't blank.
        /// </summary>
        private static string[] Levels(LocationBase location, out int[] named)
        {
            string[] levels = { location.Country, location.City, location.Building_School, location.Floor, location.Room, location.RoomSubLocation };
            named = Enumerable.Range(0, levels.Length).Where(i => !string.IsNullOrWhiteSpace(levels[i])).ToArray();
            return levels;
        }

        /// <summary>
        /// The deepest location that the named levels from index on find, each right under the one
        /// before, or anywhere below it after a blank level (the first: a country among the roots,
        /// another level anywhere); depth is how many names it found.
        /// </summary>
        private VNLocation Deepest(string[] levels, int[] named, int index, VNLocation parent, out int depth)
        {
            depth = index;
            VNLocation best = parent;
            IEnumerable<VNLocation> matches = index == named.Length ? Enumerable.Empty<VNLocation>()
                : parent == null ? FindInLevel(levels[named[index]], named[index] == 0 ? new VNLocation(_session) : null)
                : named[index] > named[index - 1] + 1 ? FindInLevel(levels[named[index]], null).Where(m => IsBelow(m, parent))
                : FindInLevel(levels[named[index]], parent);
            foreach (VNLocation match in matches)
            {
                VNLocation found = Deepest(levels, named, index + 1, match, out int matched);
                if (matched > depth)
                {
                    best = found;
                    depth = matched;
                }
            }
            return best;
        }

        /// <summary>
        /// True when the ancestor is above the location, at any level.
        /// </summary>
        private bool IsBelow(VNLocation location, VNLocation ancestor)
        {
            for (int depth = 0; location.ParentID > 0 && depth < 10; depth++)
            {
                location = new VNLocation(_session, location.ParentID);
                if (location.ID == ancestor.ID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The location a path names (see LocationBase.ParseLocation), made with the levels it lacks.
        /// </summary>
        public VNLocation ResolveOrCreateFromPath(string path)
        {
            return FindBestMatchFromExternalLocation(LocationBase.ParseLocation(path), null, true);
        }

        /// <summary>
        /// Imports the locations (schools and the places in them) of the CSV files left for the
        /// configuration item that imports locations (External Imports/28/): each row's levels, in
        /// the columns LevelColumns names, are found or made. A file is renamed tmp_ while it is
        /// imported and moved aside (.bak) when done.
        /// </summary>
        public void Import()
        {
            string folder = Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_LOCATIONS_FROM_EXCEL.ToString());
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*.csv").Where(f => !Path.GetFileName(f).StartsWith(MqFileUtils.TMP_PREFIX, StringComparison.OrdinalIgnoreCase)))
            {
                string path = MqFileUtils.TmpFile(file);
                try
                {
                    DataTable rows = CSV.CSVFileToDataSet(path, true);
                    string Level(DataRow row, int level) => rows.Columns.Contains(LevelColumns[level]) ? VNDataRow.Get(row, LevelColumns[level]) : "";
                    int found = rows.Rows.Cast<DataRow>().Count(row => FindBestMatchFromExternalLocation(new LocationBase
                    {
                        Country = Level(row, 0), City = Level(row, 1), Building_School = Level(row, 2), Floor = Level(row, 3), Room = Level(row, 4), RoomSubLocation = Level(row, 5)
                    }, null, true) != null);
                    MqFileUtils.Backup(MqFileUtils.TmpFile(path, true));
                    MqEventLog.LogInformation("Imported " + found + " of " + rows.Rows.Count + " locations from " + file);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError("Importing the locations of " + file + ": " + ex);
                    MqFileUtils.TmpFile(path, true);
                }
            }
        }

        /// <summary>
        /// The country's English name for its two-letter code (US gives United States); other text
        /// stays as it is.
        /// </summary>
        public static string GetCountryName(string code)
        {
            try
            {
                return string.IsNullOrWhiteSpace(code) ? "" : new RegionInfo(code.Trim()).EnglishName;
            }
            catch (ArgumentException)
            {
                return code;
            }
        }

        public static string[] GetLocationsLevels(MqCensusSessionCore session)
        {
            return LevelColumns;
        }

        /// <summary>
        /// Gives a table that has no column of that caption but columns of levels (Building, Room, ...)
        /// a location column: the path of the row's levels (USA/Boston/North High), which the
        /// importers then resolve.
        /// </summary>
        public static DataTable CreateLocationColumnInDataTable(DataTable table, string locationCaption, string[] levels)
        {
            if (table == null || string.IsNullOrEmpty(locationCaption) || table.Columns.Contains(locationCaption))
            {
                return table;
            }
            string[] present = levels.Where(l => table.Columns.Contains(l)).ToArray();
            if (present.Length == 0)
            {
                return table;
            }
            table.Columns.Add(locationCaption, typeof(string));
            foreach (DataRow row in table.Rows)
            {
                row[locationCaption] = string.Join("/", levels.Select(l => VNDataRow.Get(row, l).Trim())).TrimEnd('/');
            }
            return table;
        }
    }
}
