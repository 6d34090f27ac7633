using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The client of the vendor's support system (VNS), another installation of the program at the
    /// address the application setting VNSAddress names (such as https://vns.example/). It posts
    /// forms to that installation's /connect/VNS/ actions and reads the number each answers. Without
    /// the setting nothing is sent: the calls log that and give 0 (or false).
    /// </summary>
    public class VZClientVNS
    {
        public const string SETTING_ADDRESS = "VNSAddress";
        /// <summary>The VNS projects of the customers and of the installations (customer products), by name.</summary>
        public const string PROJECT_CUSTOMERS = "Customers";
        public const string PROJECT_CUSTOMER_PRODUCTS = "Customer Products";

        public enum Category
        {
            Misc = 0,
            Utilities = 1,
            DISCOVERY_INTEGRATIONS = 2,
            ActionsOnAssets = 3,
            WEB_BASED_UI = 4,
            GOOGLE_INTEGRATION = 5,
            ESP_NORMALIZATION = 6
        }

        public enum Subcategory
        {
            None = 0,
            Notifications = 1,
            API_KEY = 2,
            ManyPotentialDamaging = 3,
            GOOGLE = 4,
            OTHER = 5
        }

        public VZClientVNS()
        {
            Address = (ConfigurationManager.AppSettings[SETTING_ADDRESS] ?? "").Trim().TrimEnd('/');
        }

        /// <summary>
        /// The support system's address, "" when none is set.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// Posts the form to the action and gives the number it answers; 0 when nothing was sent or
        /// the answer is no number.
        /// </summary>
        private int Post(string action, NameValueCollection form)
        {
            if (Address == "")
            {
                MqEventLog.LogInformation("The vendor's support system has no address (application setting " + SETTING_ADDRESS + "): " + action + " is not sent.", MqEventLog.EventLogLevel.Debug);
                return 0;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    string answer = Encoding.UTF8.GetString(client.UploadValues(Address + "/connect/VNS/" + action, "POST", form)).Trim().Trim('"');
                    int.TryParse(answer, out int number);
                    return number;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>
        /// The VNS record of the project whose field (by ID) has the value.
        /// </summary>
        private int GetDTSRecordID(string project, CyneZo.DeclaredDtsField field, string value)
        {
            return Post("GetDTSRecordID", new NameValueCollection { { "project", project }, { "fldValToMatch.ID", field.ID.ToString() },
                { "fldValToMatch.fieldGID", field.GID }, { "fldValToMatch.Value", value ?? "" } });
        }

        /// <summary>
        /// The customer whose installation has the address.
        /// </summary>
        public int GetCustomerID(string url, MqCensusSessionCore session)
        {
            return GetDTSRecordID(PROJECT_CUSTOMERS, Asset.DtsFields.URL, url);
        }

        /// <summary>
        /// The record of the installation that has the address.
        /// </summary>
        public int GetCustomerProductID(string url, MqCensusSessionCore session)
        {
            return GetDTSRecordID(PROJECT_CUSTOMER_PRODUCTS, Asset.DtsFields.URL, url);
        }

        /// <summary>
        /// Opens a ticket for the installation at the address; its ID, 0 when none was opened.
        /// </summary>
        public int SubmitTicket(string url, string subject, string text, Category category, Subcategory subcategory = Subcategory.None)
        {
            return SubmitTicket(0, url, subject, text, category, subcategory);
        }

        public int SubmitTicket(int customerID, string url, string subject, string text, Category category, Subcategory subcategory)
        {
            return Post("SubmitTicket", new NameValueCollection { { "customerID", customerID.ToString() }, { "url", url ?? "" }, { "subject", subject ?? "" },
                { "text", text ?? "" }, { "category", ((int)category).ToString() }, { "subcategory", ((int)subcategory).ToString() } });
        }

        /// <summary>
        /// Saves the values into the record of the VNS project (by ID); false when nothing was saved.
        /// </summary>
        public bool UpdateMultipleFields(int projectID, int recordID, List<FieldValue> values)
        {
            string json = VNString.JSON_Serialize(values.Select(v => new { v.ID, v.GlobalID, Value = v.ValueS }).ToList());
            return Post("UpdateMultipleFields", new NameValueCollection { { "projectID", projectID.ToString() }, { "recordID", recordID.ToString() }, { "fieldValues", json } }) > 0;
        }
    }
}
