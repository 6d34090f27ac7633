/*
 * Remembers lookup results by field and search value, so a conversion can reuse a match instead of
 * resolving it again. Lookups compare both strings exactly and case-sensitively, scanning the list
 * in insertion order.
 */
using System.Collections.Generic;
using System.Linq;

namespace RecordImporter
{
    class MatchedItem
    {
        public string Field { get; set; }
        public string Search { get; set; }
        public string Match { get; set; }
    }
    class DataConverterMatchCache
    {
        private List<MatchedItem> matchedItems = new List<MatchedItem>();
        /// <summary>
        /// match is changed only on a hit; on a miss it keeps the caller's value and false is
        /// returned.
        /// </summary>
        public bool LookupMatch(string field, string searchVal, ref string match)
        {
            bool returnValue = false;
            var matchedItemFound = matchedItems.FirstOrDefault(x => x.Search == searchVal && x.Field == field);
            if (matchedItemFound != null)
            {
                match = matchedItemFound.Match;
                returnValue = true;
            }
          
            return returnValue;

        }

        /// <summary>
        /// Duplicates are not checked; if the same field and search value are added twice,
        /// LookupMatch returns the first match stored.
        /// </summary>
        public void AddMatch(string field, string searchVal, string match)
        {
            var item = new MatchedItem() { Field = field, Search = searchVal, Match = match };
            matchedItems.Add(item);
        }
    }
}
