/*
 * Carries a list layout's caption and its columns as ListLayoutColumn entries.
 */
using System.Collections.Generic;
using MqCenCore;

namespace ServiceCensusCore
{
    public class ListLayoutRequest
    {
        public List<ListLayoutColumn> Columns { get; set; }
        public string Caption { get; set; }
    }
}
