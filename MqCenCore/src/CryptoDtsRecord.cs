using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MqCenCore
{
    /// <summary>
    /// Protected values of a project's records: a field holding its value encrypted (AES, the key
    /// the SHA-256 of the caller's key, stored as Base64 of the 16-byte IV and the cipher text).
    /// </summary>
    public class CryptoDtsRecord
    {
        public class GetDataParams
        {
            public int FieldIDToGet { get; set; }
            public string Key { get; set; }
            public int RecordID { get; set; }
        }

        private readonly VNProject _project;

        public CryptoDtsRecord(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The record's protected value of the field, decrypted with the key; false, with the reason in
        /// error, when there is no such record or the key doesn't open it.
        /// </summary>
        public bool GetPData(GetDataParams param, out string value, out string error)
        {
            value = null;
            error = "";
            DtsRecord record = _project.Records.GetRecord(param.RecordID);
            if (record == null)
            {
                error = "There is no record " + param.RecordID + ".";
                return false;
            }
            try
            {
                byte[] data = Convert.FromBase64String(record.GetFieldValueS(param.FieldIDToGet));
                using (Aes aes = Aes.Create())
                using (SHA256 sha = SHA256.Create())
                {
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(param.Key ?? ""));
                    aes.IV = data.Take(16).ToArray();
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        value = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                error = "The value can't be read with this key.";
                return false;
            }
        }
    }
}
