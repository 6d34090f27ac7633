/*
 * Parses a device-list JSON text into JAMFDevice objects. Two shapes are accepted. A
 * mobile_devices property, either a single object or an array, is copied field by field. A school
 * edition list under "devices" or "JAMFSchooldevicesObject" is mapped through the JAMFDevice
 * constructor. JAMFDevices parses in its constructor and keeps the raw text, with ListO holding
 * the mobile_devices data and List the flattened result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MqUtilsNET;
using MqCenCore;
using CyneZo;
using RecordImporter.Enums;

public class RootDevicesList
{
    /// <summary>
    /// Lets mobile_devices be either a JSON array or a single object; both end up as a list.
    /// </summary>
    [JsonConverter(typeof(SingleOrArrayConverter<JAMFDeviceObject>))]
    public List<JAMFDeviceObject> mobile_devices { get; set; }

    // Custom JsonConverter to handle mobile_devices property which could be an array or an object
    private class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(List<T>));
        }

        /// <summary>
        /// An array token deserializes directly, and any other token becomes a one-item list.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = Newtonsoft.Json.Linq.JToken.Load(reader);
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Array)
            {
                return token.ToObject<List<T>>();
            }
            return new List<T> { token.ToObject<T>() };
        }

        /// <summary>
        /// With CanWrite false, Newtonsoft uses its default writer for this property, so WriteJson
        /// is not reached when serializing.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}

/// <summary>
/// Flat device record shared by both JSON shapes. Its lower-case property names match the
/// mobile_devices JSON keys.
/// </summary>
public class JAMFDevice
{
    private ImportRule _importRule;
    private VNProject _assetProject;
    private MqCensusSessionCore _session;

    public int id { get; set; }
    public string name { get; set; }
    public string device_name { get; set; }
    public string udid { get; set; }
    public string serial_number { get; set; }
    public string phone_number { get; set; }
    public string wifi_mac_address { get; set; }
    public bool managed { get; set; }
    public bool supervised { get; set; }
    public string model { get; set; }
    public string model_identifier { get; set; }
    public string modelDisplay { get; set; }
    public string model_display { get; set; }
    public string username { get; set; }
    public JAMFDevice(VNProject assetProject, ImportRule importRule)
    {
        
        _assetProject = assetProject;
        _session = _assetProject.Session;
        _importRule = importRule;
    }

    public JAMFDevice() {; }
    /// <summary>
    /// Maps a school edition entry. name fills both name and device_name, the model identifier goes
    /// to modelDisplay and the model type to model_display. networkInformation and model must be
    /// non-null, or the exception surfaces in Process's catch.
    /// </summary>
    public JAMFDevice(RecordImporter.JAMFSchooldevicesObject jdo) {
        if (jdo != null) {
            this.name = jdo.name;
            this.device_name = jdo.name;
            this.udid = jdo.UDID;
            this.serial_number = jdo.serialNumber;
            this.wifi_mac_address = jdo.networkInformation.WiFiMAC;
            this.model = jdo.model.name;
            this.modelDisplay = jdo.model.identifier;
            this.model_display = jdo.model.type;
        }
    }

    ImportRule ImportRule
    {
        get { return _importRule; }
        set { _importRule = value; }
    }
}
/// <summary>
/// Deserialization target for mobile_devices entries, with the same fields as JAMFDevice but
/// without rule or project state.
/// </summary>
public class JAMFDeviceObject
{
    public int id { get; set; }
    public string name { get; set; }
    public string device_name { get; set; }
    public string udid { get; set; }
    public string serial_number { get; set; }
    public string phone_number { get; set; }
    public string wifi_mac_address { get; set; }
    public bool managed { get; set; }
    public bool supervised { get; set; }
    public string model { get; set; }
    public string model_identifier { get; set; }
    public string modelDisplay { get; set; }
    public string model_display { get; set; }
    public string username { get; set; }
}

namespace RecordImporter
{
    #region Classes
    public class JAMFDevices
    {
        readonly string originalString;
        bool isSchoolEdition;
        public List<JAMFDeviceObject> ListO { get; private set; }
        public List<JAMFDevice> List { get; private set; }

        public JAMFDevices(string result)
        {
            originalString = result;
            Process(originalString);
        }

        /// <summary>
        /// Parsing already ran in the chained constructor, so isSchoolEdition is set afterwards and
        /// plays no part in it.
        /// </summary>
        public JAMFDevices(string result, bool isSchoolEdition) : this(result)
        {
            this.isSchoolEdition = isSchoolEdition;
        }

        /// <summary>
        /// Null or empty input leaves both lists null. When mobile_devices is absent or null, the
        /// same text is parsed again as Root. A parse error is logged, and the lists stay as they
        /// were at that point.
        /// </summary>
        private void Process(string devices)
        {
            try
            {
                if (!String.IsNullOrEmpty(devices))
                {


                    RootDevicesList deviceList = Newtonsoft.Json.JsonConvert.DeserializeObject<RootDevicesList>(devices);

                    ListO = deviceList.mobile_devices;
                    if (ListO != null) 
                    { 
                        
                        List = clone(ListO); 
                    }
                    else
                    {
                        Root schoolDevices = JsonConvert.DeserializeObject<Root>(devices);
                        List = Simplify(schoolDevices.JAMFSchooldevicesObject);
                    }
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.Error);

            }
        }

        /// <summary>
        /// Builds one JAMFDevice per school entry. A null list throws, and Process catches it.
        /// </summary>
        private List<JAMFDevice> Simplify(List<JAMFSchooldevicesObject> jAMFSchooldevicesObject)
        {
            List<JAMFDevice> simplifiedJAMFDevice = new List<JAMFDevice>();

            foreach (JAMFSchooldevicesObject o in jAMFSchooldevicesObject)
            {
                JAMFDevice converted = new JAMFDevice(o);
                simplifiedJAMFDevice.Add(converted);

            }
            return simplifiedJAMFDevice;

        }

        /// <summary>
        /// Copies every field into a new JAMFDevice made with the parameterless constructor, so the
        /// copies carry no rule or project.
        /// </summary>
        private List<JAMFDevice> clone(List<JAMFDeviceObject> listO)
        {
            List<JAMFDevice> jamfDeviceCloned = new List<JAMFDevice>();
           
            foreach (JAMFDeviceObject o in listO)
            {
                JAMFDevice jD = new JAMFDevice();
                jD.id =o.id;
                jD.name = o.name;
                jD.device_name =  o.device_name;
                jD.udid = o.udid;
                jD.serial_number = o.serial_number;
                jD.phone_number = o.phone_number;
                jD.wifi_mac_address = o.wifi_mac_address;
                jD.managed = o.managed;
                jD.supervised = o.supervised;
                jD.model = o.model;
                jD.model_identifier = o.model_identifier;
                jD.modelDisplay = o.modelDisplay;
                jD.model_display = o.model_display;
                jD.username = o.username;

                jamfDeviceCloned.Add(jD);
            }
            return jamfDeviceCloned;
        }
        public string GetOriginalString()
        {
            return originalString;
        }
    }
    #endregion
    /// <summary>
    /// The school edition's device list: "devices", as the service answers it, or
    /// "JAMFSchooldevicesObject", as the V1 request writes it to the rule's file.
    /// </summary>
    public class Root
    {
        public List<JAMFSchooldevicesObject> JAMFSchooldevicesObject { get; set; }

        /// <summary>
        /// JsonProperty makes Newtonsoft fill this private setter-only property from the "devices"
        /// key, which forwards to JAMFSchooldevicesObject. Having no getter, it is left out when
        /// serializing.
        /// </summary>
        [JsonProperty("devices")]
        private List<JAMFSchooldevicesObject> devices { set { JAMFSchooldevicesObject = value; } }
    }

    /// <summary>
    /// One device of the school edition's list.
    /// </summary>
    public class JAMFSchooldevicesObject
    {
        public string name { get; set; }
        public string UDID { get; set; }
        public string serialNumber { get; set; }
        public NetworkInformation networkInformation { get; set; }
        public Model model { get; set; }

        public class NetworkInformation
        {
            public string WiFiMAC { get; set; }
        }

        public class Model
        {
            public string name { get; set; }
            public string identifier { get; set; }
            public string type { get; set; }
        }
    }
}
