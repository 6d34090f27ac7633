/*
 * Plain data classes that Newtonsoft.Json fills from OneRoster JSON responses for students, staff,
 * schools, a single user and an OAuth token. Each container class has two list properties for the
 * same records, so one class can read a response whichever of the two keys it uses; the caller
 * checks which one came back non-null. Only the first list in each container carries
 * SingleOrArrayConverter, so that key accepts either one JSON object or an array. Every scalar is
 * kept as a string, and any key missing from the JSON leaves its property null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RecordImporter.Entities
{
    #region OneRoster

    class OneRoster
    {
        public class OneRosterStudentContainer
        {
            /// <summary>
            /// The converter turns a lone object under "users" into a one-element list, so callers
            /// can always iterate; a JSON array passes through as a list of its items.
            /// </summary>
            [JsonConverter(typeof(SingleOrArrayConverter<OneRosterStudentDetail>))]
            public List<OneRosterStudentDetail> users { get; set; }//1.1
            /// <summary>
            /// This list has no converter, so the default Newtonsoft list handling applies and the
            /// value is expected to be a JSON array.
            /// </summary>
            public List<OneRosterStudentDetail> students { get; set; }//1.2 begin
        }

        /// <summary>
        /// The properties below the separator are read like the others, by matching JSON key names,
        /// and stay null when the response lacks those keys.
        /// </summary>
        public class OneRosterStudentDetail
        {
            public string username { get; set; }
            /// <summary>
            /// Each entry pairs an identifier with the type of that identifier, so one user can
            /// carry several ids from different systems.
            /// </summary>
            public List<OneRosterUserID> userIds { get; set; }
            public string enabledUser { get; set; }
            public string givenName { get; set; }
            public string familyName { get; set; }
            public string middleName { get; set; }
            public string role { get; set; }
            public string identifier { get; set; }
            public string email { get; set; }
            public string sms { get; set; }
            public string phone { get; set; }
            /// <summary>
            /// Agents are references (sourcedId, href, type) to other records, not the full related
            /// records.
            /// </summary>
            public List<OneRosterAgent> agents { get; set; }
            public List<String> grades { get; set; }
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
            //-------- additional attributes ----------
            public string parent1name { get; set; }
            public string parent1email { get; set; }
            public string parent2name { get; set; }
            public string parent2email { get; set; }
            public string teachername { get; set; }
            public string gradelevel { get; set; }
        }

        public class OneRosterUserID
        {
            public string type { get; set; }
            public string identifier { get; set; }
        }

        public class OneRosterAgent
        {
            public string sourcedId { get; set; }
            public string href { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// In the shown code this type appears only in OneRosterUserDetail.roles.
        /// </summary>
        public class OneRosterRole
        {
            public string beginDate { get; set; }
            public string roleType { get; set; }
            public string role { get; set; }
        }

        public class OneRosterStaffContainer
        {
            [JsonConverter(typeof(SingleOrArrayConverter<OneRosterStaffDetail>))]
            public List<OneRosterStaffDetail> users { get; set; }//1.1
            public List<OneRosterStaffDetail> teachers { get; set; }//1.2 begin
        }

        public class OneRosterStaffDetail
        {
            public string username { get; set; }
            public string enabledUser { get; set; }
            public string givenName { get; set; }
            public string familyName { get; set; }
            public string middleName { get; set; }
            public string role { get; set; }
            public string identifier { get; set; }
            public string email { get; set; }
            public string sms { get; set; }
            public string phone { get; set; }
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
        }

        public class OneRosterSchoolContainer
        {
            [JsonConverter(typeof(SingleOrArrayConverter<OneRosterSchoolDetail>))]
            public List<OneRosterSchoolDetail> orgs { get; set; }//1.1
            public List<OneRosterSchoolDetail> schools { get; set; }//1.2 begin
        }

        public class OneRosterSchoolDetail
        {
            public string name { get; set; }
            public string type { get; set; }
            public string identifier { get; set; }
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
            public OneRosterSchoolMetaData metadata { get; set; }
        }

        public class OneRosterSchoolMetaData
        {
            public string address1 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string postCode { get; set; }
            public OneRosterSchoolMetaDataICAddress ic_address { get; set; }
        }

        public class OneRosterSchoolMetaDataICAddress
        {
            public string city { get; set; }
            public string firstLine { get; set; }
            public string state { get; set; }
            public string zipcode { get; set; }
        }

        /// <summary>
        /// The single-user response wraps one record under a "user" key, so no list or converter is
        /// involved here.
        /// </summary>
        public class OneRosterUser
        {
            public OneRoster.OneRosterUserDetail user { get; set; }
        }

        public class OneRosterUserDetail
        {
            public string username { get; set; }
            public List<OneRosterUserID> userIds { get; set; }
            public string enabledUser { get; set; }
            public string givenName { get; set; }
            public string familyName { get; set; }
            public string role { get; set; }
            public List<OneRosterRole> roles { get; set; }
            public string identifier { get; set; }
            public string email { get; set; }
            public string sms { get; set; }
            public string phone { get; set; }
            public List<OneRosterAgent> agents { get; set; }
            public string sourcedId { get; set; }
            public string status { get; set; }
            public string dateLastModified { get; set; }
        }
        /// <summary>
        /// The answer of the token endpoint to the client-credentials grant; expires_in is in
        /// seconds.
        /// </summary>
        public class OneRosterOAuth
        {
            public string access_token { get; set; }
            public string expires_in { get; set; }
        }

        /// <summary>
        /// The class is nested without an access modifier, which makes it private to OneRoster;
        /// only attributes inside this class can name it.
        /// </summary>
        class SingleOrArrayConverter<T> : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(List<T>));
            }

            /// <summary>
            /// The whole value is loaded into a JToken first so its kind can be checked before
            /// converting. An array like [a,b] becomes a two-item list; an object, or any other
            /// non-array token such as null, is wrapped as a single item. ToObject is called
            /// without the serializer passed in, so the caller's serializer settings do not reach
            /// the items.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                if (token.Type == JTokenType.Array)
                {
                    return token.ToObject<List<T>>();
                }
                return new List<T> { token.ToObject<T>() };
            }

            /// <summary>
            /// Returning false makes Newtonsoft use its normal list serialization on output, so
            /// WriteJson is not reached through the serializer.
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
#endregion
}
