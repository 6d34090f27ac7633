// Stand-in for Google's Drive API v3 client (see DriveService.cs): the file resource and the file list,
// with the properties the program uses and the JSON names that the Drive API gives them.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        /// <summary>
        /// The IDs of the folders that hold the file.
        /// </summary>
        [JsonProperty("parents")]
        public virtual IList<string> Parents { get; set; }
    }

    public class FileList
    {
        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }
    }
}
