/*
 * Turns the JSON text of a JAMF computers response into a list of JAMFComputer objects.
 * JAMFComputers deserializes the text with Newtonsoft.Json into RootComputerList, whose computers
 * entries are JAMFComputerObject instances. It then copies each entry field by field into a
 * JAMFComputer, the type the import converter works with, and keeps the original JSON string
 * alongside the list.
 */
using System;
using System.Collections.Generic;

namespace RecordImporter
{
    #region classes
    /// <summary>
    /// Property names follow the JSON keys in snake case so Newtonsoft.Json binds them by name, and
    /// the report dates are kept as strings.
    /// </summary>
    public class JAMFComputerObject
    {
        public int id {get;set;}
        public string name { get; set; }
        public string udid { get; set; }
        public string serial_number { get; set; }
        public string mac_address { get; set; }
        public bool managed { get; set; }
        public string model { get; set; }
        public string username { get; set; }        
        public string department { get; set; }
        public string building { get; set; }
        public string report_date_utc { get; set; }
        public string report_date_epoch { get; set; }

    }

    public class JAMFComputers
    {
        public List<JAMFComputer> List { get; private set; }

        public string OriginalJSONComputersList { get; private set; }

        /// <summary>
        /// Parsing happens only here, in the constructor. List and the raw text have private
        /// setters, so the parsed result cannot be replaced from outside afterwards.
        /// </summary>
        public JAMFComputers(string Computers)
        {
            this.OriginalJSONComputersList = Computers;
            Process(this.OriginalJSONComputersList);
        }

        private void Process(string computers)
        {
            try
            {
                // A null or empty input leaves List null, as does a response without a computers
                // array. A parse error is logged and also leaves List null.
                if (!String.IsNullOrEmpty(computers))
                {

                    RootComputerList computerList = Newtonsoft.Json.JsonConvert.DeserializeObject<RootComputerList>(computers);
                    if (computerList.computers != null)
                    {
                        List = Clone(computerList.computers);
                    }
                }
            }
            catch (Exception exc)
            {
                MqUtilsNET.MqEventLog.LogError(exc, MqUtilsNET.MqEventLog.EventLogLevel.Error);
            }
        }

        /// <summary>
        /// Copies all twelve properties, so any property added to JAMFComputerObject must also be
        /// added here or its value is lost.
        /// </summary>
        private List<JAMFComputer> Clone(List<JAMFComputerObject> objectList)
        {
            List<JAMFComputer> listJAMFComputer = new List<JAMFComputer>();

            foreach (JAMFComputerObject jCo in objectList)
            {
                JAMFComputer jC = new JAMFComputer ()
                {
                    id = jCo.id,
                    name = jCo.name,
                    udid = jCo.udid,
                    serial_number = jCo.serial_number,
                    managed = jCo.managed,
                    model = jCo.model,
                    username = jCo.username,
                    mac_address = jCo.mac_address,
                    department = jCo.department,
                    building = jCo.building,
                    report_date_epoch = jCo.report_date_epoch,
                    report_date_utc = jCo.report_date_utc,


                };
                listJAMFComputer.Add(jC);
            }
            return listJAMFComputer;
        }
        /// <summary>
        /// These members are not filled by the parsing above; Result has no setter, so it stays
        /// null.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; }
        public string Result { get; }
    }

    /// <summary>
    /// A computer of the import, cloned field by field from the JSON shape.
    /// </summary>
    public class JAMFComputer : JAMFComputerObject
    {
    }

    /// <summary>
    /// The computers response: {"computers":[...]}.
    /// </summary>
    public class RootComputerList
    {
        public List<JAMFComputerObject> computers { get; set; }
    }

    public class RootComputer
    {
        public List<JAMFComputers> computers { get; set; }
        public RootComputer()
        {
        }

    }

    #endregion
}
