/*
 * Converts a JAMFComputers object into an asset, copying its id as the external ID along with its
 * name, but only when the selected service is MobileDevices. The service is chosen beforehand
 * through setImportType or the service property. The public Convert passes it to the private
 * overload, which returns false for any other service, for a null source or target, or after a
 * logged exception.
 */
using System;
using MqCenCore;
using System.Data;
using System.Reflection;
using MqUtilsNET;

namespace RecordImporter
{
    class JAMFConverter
    {
        #region "Private Member Variables"
        private MqCensusSessionCore _session;
        private ImportRule _importRule;

        #endregion
        #region "Public Properties"

        /// <summary>
        /// Read on each Convert call, so set it before converting; any service other than
        /// MobileDevices produces no conversion.
        /// </summary>
        public JAMFProvider.Services service { get; set; }
        public ImportRule ImportRule
        {
            get
            {
                return _importRule;
            }
            set { _importRule = value;  } 
        }
        #endregion

        #region "Constructors"

        public JAMFConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            _session = session;
            _importRule = importRule;
            
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
        }

        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

      
        public bool Convert(JAMFComputers sourceObj, AssetBase targetObject)
        {
            return Convert(sourceObj, targetObject, service);
        }

        private bool Convert(JAMFComputers assetSrc, AssetBase assetToImport, JAMFProvider.Services service)
        {
            bool bRet = false;
            if (service == JAMFProvider.Services.MobileDevices)
            {
                try
                {
                    if (assetSrc != null && assetToImport != null)
                    {

                        MqEventLog.LogInformation("Converting: " + assetSrc);
                        // The numeric id becomes text, so an id of 42 gives the external ID "42".
                        assetToImport.ExternalID = assetSrc.id.ToString();
                        assetToImport.Name = assetSrc.name;
                        bRet = true;
                    }

                }
                catch (Exception exc)
                {
                    MqEventLog.LogError(exc);
                }
            }
            return bRet;
        }
       
        #endregion


        public bool ValidateAdd(JAMFComputers sourceObj)
        {
            return true;
        }

        public void setImportType(JAMFProvider.Services serviceR)
        {
            this.service = serviceR;
        }
    }
}
