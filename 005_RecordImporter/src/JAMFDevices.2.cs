using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RecordImporter
{
    #region Classes
    /// <summary>
    /// Parses a mobile devices response that can arrive in either of two JSON shapes. List stays
    /// null for empty input or on a logged parse error.
    /// </summary>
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
        /// Parsing runs in the chained constructor before this flag is assigned, so Process never
        /// reads it.
        /// </summary>
        public JAMFDevices(string result, bool isSchoolEdition) : this(result)
        {
            this.isSchoolEdition = isSchoolEdition;
        }

        private void Process(string devices)
        {
            try
            {
                if (!String.IsNullOrEmpty(devices))
                {


                    RootDevicesList deviceList = Newtonsoft.Json.JsonConvert.DeserializeObject<RootDevicesList>(devices);

                    // The raw objects stay available in ListO alongside the converted List.
                    ListO = deviceList.mobile_devices;
                    // When mobile_devices is absent, the same text is parsed again in the school
                    // shape. If that shape also lacks its list, Simplify throws, the error is
                    // logged and List stays null.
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
        /// Each school entry is converted by the JAMFDevice constructor, and the input order is
        /// kept.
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
        /// Copies the listed fields one by one into new JAMFDevice instances, keeping the order.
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
}
