using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MqUtilsNET;
using MqCenCore;
using CyneZo;
using RecordImporter.Enums;

/// <summary>
/// Wraps the response root; mobile_devices may arrive as one object or as an array, and the
/// converter makes both into a list.
/// </summary>
public class RootDevicesList
{
    [JsonConverter(typeof(SingleOrArrayConverter<JAMFDeviceObject>))]
    public List<JAMFDeviceObject> mobile_devices { get; set; }

    // Custom JsonConverter to handle mobile_devices property which could be an array or an object
    private class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(List<T>));
        }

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
        /// Writing is turned off, so the serializer never calls WriteJson and writes the list the
        /// usual way.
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
    /// A null source leaves every property at its default. The name fills both name and
    /// device_name; the model identifier goes to modelDisplay and the model type to model_display.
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
