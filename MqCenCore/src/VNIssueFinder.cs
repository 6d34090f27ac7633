/*
 * Finds a project's records by place. FindIdRequest carries a point and a radius, and its Validate
 * collects every problem with them. VNIssueFinder loads each record's latitude and longitude,
 * measures the distance with GeoUtilities.CalculateDistanceKm and returns the IDs within the
 * radius, nearest first, in a FindIdResponse. FindRecordByLocation does not call Validate, and
 * with a DistanceKm of 0 only records at exactly the point match, while a negative one matches
 * none.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqUtilsNET;

namespace Entities.Common
{
    /// <summary>
    /// Whether a request can be carried out, and why not.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Each failed check adds one message, so several problems are reported together and OK
        /// means none.
        /// </summary>
        public bool IsOk => Messages.Count == 0;
        public List<string> Messages { get; } = new List<string>();
    }
}

namespace Entities.Request
{
    /// <summary>
    /// The records of a project near a place: those whose location lies within DistanceKm of it.
    /// </summary>
    public class FindIdRequest
    {
        public string ProjectName { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public decimal DistanceKm { get; set; }

        public ValidationResult Validate()
        {
            ValidationResult result = new ValidationResult();
            if (string.IsNullOrWhiteSpace(ProjectName))
            {
                result.Messages.Add("ProjectName is missing.");
            }
            // The bounds are inclusive, so the poles and longitudes of exactly -180 or 180 pass.
            if (Latitude < -90 || Latitude > 90 || Longitude < -180 || Longitude > 180)
            {
                result.Messages.Add("Latitude must lie between -90 and 90, Longitude between -180 and 180.");
            }
            if (DistanceKm <= 0)
            {
                result.Messages.Add("DistanceKm must be above 0.");
            }
            return result;
        }
    }
}

namespace Entities.Response
{
    public class FindIdResponse
    {
        public List<int> IdCollection { get; set; } = new List<int>();
    }
}

namespace MqCenCore
{
    /// <summary>
    /// Finds the records of a project by where they are (their Location_Latitude and
    /// Location_Longitude).
    /// </summary>
    public class VNIssueFinder
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public VNIssueFinder(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        /// <summary>
        /// The records within the request's distance of its place, nearest first.
        /// </summary>
        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            // Uses the project's own name for the declared field when the project has it, and the
            // declared name otherwise.
            string lat = _project.Fields.GetField(Asset.DtsFields.Location_Latitude)?.Name ?? Asset.DtsFields.Location_Latitude.Name;
            string lon = _project.Fields.GetField(Asset.DtsFields.Location_Longitude)?.Name ?? Asset.DtsFields.Location_Longitude.Name;
            // Rows missing either coordinate are dropped in SQL. Every remaining row's distance is
            // computed in memory, so the cost grows with the table.
            DataTable table = _project.ExecuteQuery("SELECT [" + DtsRecordCollection.FLD_ID + "], " + MqCenUtils.BracketString(lat) + " AS [Lat], " + MqCenUtils.BracketString(lon) +
                " AS [Lon] FROM " + MqCenUtils.BracketString(_project.MainDataTable) + " WHERE " + MqCenUtils.BracketString(lat) + " IS NOT NULL AND " + MqCenUtils.BracketString(lon) + " IS NOT NULL").Tables[0];
            List<int> ids = table.Rows.Cast<DataRow>()
                .Select(row => new { ID = VNDataRow.GetL(row, DtsRecordCollection.FLD_ID), Km = GeoUtilities.CalculateDistanceKm(request.Latitude, request.Longitude, VNDataRow.GetC(row, "Lat"), VNDataRow.GetC(row, "Lon")) })
                .Where(r => r.Km <= request.DistanceKm).OrderBy(r => r.Km).Select(r => r.ID).ToList();
            // Result is always true here. Exceptions from the query or the distance step reach the
            // caller instead.
            return new OperationResult<FindIdResponse> { Result = true, Data = new FindIdResponse { IdCollection = ids } };
        }
    }
}
