using System;
using ADODB;

namespace MqHRITActionExec
{
    public class MqXMLHelper
    {
        /// <summary>
        /// The recordset that the XML (ADO's persisted XML, as the records manager's GetInfo gives)
        /// holds.
        /// </summary>
        public Recordset XMLStringToRecordset(string xml)
        {
            ADODB.Stream stream = new ADODB.Stream();
            stream.Open();
            stream.WriteText(xml);
            stream.Position = 0;
            Recordset recordset = new Recordset();
            recordset.Open(stream, Type.Missing);
            return recordset;
        }
    }
}
