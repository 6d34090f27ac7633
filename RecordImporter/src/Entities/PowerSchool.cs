/*
 * Plain data classes that Newtonsoft.Json fills from PowerSchool JSON responses for students,
 * staff, schools, a district and student table extensions. The responses are nested one level
 * deeper than a plain list: a container object holds a list object, whose single property holds
 * the records. That innermost property carries SingleOrArrayConverter, so a response with one
 * record reads the same as one with many. Name, address and phone types are shared among students,
 * staff, schools and the district. Every scalar except recordFound is a string, so dates, grades
 * and ids are not parsed here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace RecordImporter.Entities
{
    class PowerSchool
    {
        #region PowerSchool Students

        /// <summary>
        /// To reach the records a caller goes through students and then student. For example,
        /// {"students":{"student":{...}}} yields a one-element list.
        /// </summary>
        public class PowerSchoolStudentContainer
        {
            public PowerSchoolStudentList students { get; set; }//1.1 
        }

        public class PowerSchoolStudentList
        {
            [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStudentDetail>))]
            public List<PowerSchoolStudentDetail> student { get; set; }//begin 
        }

        /// <summary>
        /// The nested sections are separate objects, and each stays null when the response omits
        /// it, so callers must check each level before reading a field.
        /// </summary>
        public class PowerSchoolStudentDetail
        {
            public string id { get; set; }
            public string local_id { get; set; }
            public string state_province_id { get; set; }
            public string student_username { get; set; }
            /// <summary>
            /// The same name type is used by PowerSchoolStaffDetail.
            /// </summary>
            public PowerSchoolName name { get; set; }
            public PowerSchoolDemographic demographics { get; set; }
            public PowerSchoolEnrollment school_enrollment { get; set; }
            public PowerSchoolScheduleSetup schedule_setup { get; set; }
            /// <summary>
            /// Addresses and phones use the same types as schools and the district, so a change to
            /// them affects all three.
            /// </summary>
            public PowerSchoolAddress addresses { get; set; }
            public PowerSchoolPhone phones { get; set; }
            public PowerSchoolContactInfo contact_info { get; set; }
            public PowerSchoolContact contact { get; set; }
            public PowerSchoolLunchInfo lunch { get; set; }
        }

        public class PowerSchoolName
        {
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string last_name { get; set; }
        }

        /// <summary>
        /// The dates are kept as text in whatever format the service sends, and the caller does any
        /// parsing.
        /// </summary>
        public class PowerSchoolDemographic
        {
            public string birth_date { get; set; }
            public string district_entry_date { get; set; }
            public string gender { get; set; }
            public string projected_graduation_year { get; set; }

        }

        /// <summary>
        /// Status comes in three forms (the raw value, a description and a code), and callers may
        /// use any of them. Full-time equivalency is a nested object with its own id and name.
        /// </summary>
        public class PowerSchoolEnrollment
        {
            public string enroll_status { get; set; }
            public string enroll_status_description { get; set; }
            public string enroll_status_code { get; set; }
            public string grade_level { get; set; }
            public string entry_date { get; set; }
            public string exit_date { get; set; }
            public string school_number { get; set; }
            public string school_id { get; set; }
            public string entry_code { get; set; }
            public string entry_comment { get; set; }
            public PowerSchoolFullTimeEquivalency full_time_equivalency { get; set; }


        }

        public class PowerSchoolScheduleSetup
        {
            public string home_room { get; set; }
            public string next_school { get; set; }
            public string sched_next_year_grade { get; set; }
        }

        public class PowerSchoolFullTimeEquivalency
        {
            public string fteid { get; set; }
            public string name { get; set; }
        }

        public class PowerSchoolContactInfo
        {
            public string email { get; set; }
        }

        /// <summary>
        /// Contacts are flat strings; mother and father hold single values rather than structured
        /// names.
        /// </summary>
        public class PowerSchoolContact
        {
            public string emergency_contact_name1 { get; set; }
            public string emergency_phone1 { get; set; }
            public string guardian_email { get; set; }
            public string mother { get; set; }
            public string father { get; set; }
            public string doctor_name { get; set; }
            public string doctor_phone { get; set; }


        }

        /// <summary>
        /// Only the physical address is mapped, so any other address kinds in the JSON are ignored.
        /// </summary>
        public class PowerSchoolAddress
        {
            public PowerSchoolPhysicalAddress physical { get; set; }
        }

        public class PowerSchoolPhysicalAddress
        {
            public string street { get; set; }
            public string city { get; set; }
            public string state_province { get; set; }
            public string postal_code { get; set; }

        }

        /// <summary>
        /// Each phone kind is its own object with a number field, so the path is
        /// phones.main.number, and main or fax is null when absent.
        /// </summary>
        public class PowerSchoolPhone
        {
            public PowerSchoolPhoneMain main { get; set; }
            public PowerSchoolPhoneFax fax { get; set; }
        }

        public class PowerSchoolPhoneMain
        {
            public string number { get; set; }

        }

        public class PowerSchoolPhoneFax
        {
            public string number { get; set; }
        } 
        #endregion

        #region PowerSchool Staff
        
     /// <summary>
     /// The path is staffs, then staff, mirroring the student layout.
     /// </summary>
     public class PowerSchoolStaffContainer
        {
            public PowerSchoolStaffList staffs { get; set; }//1.1 
        }
      
      public class PowerSchoolStaffList
        {
            [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStaffDetail>))]
            public List<PowerSchoolStaffDetail> staff { get; set; }//begin 
        }

      /// <summary>
      /// Admin and teacher usernames are separate fields, and either may be null for a given staff
      /// member.
      /// </summary>
      public class PowerSchoolStaffDetail
        {
        
            public string id { get; set; }
            public string local_id { get; set; }
            public string admin_username { get; set; }
            public string teacher_username { get; set; }
            public PowerSchoolName name { get; set; }
            public PowerSchoolStaffAddress addresses { get; set; }
            public PowerSchoolStaffEmail emails { get; set; }
            public PowerSchoolStaffPhone phones { get; set; }
            /// <summary>
            /// Affiliations use the same wrapper-then-list nesting as the top-level lists.
            /// </summary>
            public PowerSchoolStaffSchoolAffiliations school_affiliations { get; set; }
        }

        public class PowerSchoolStaffEmail
        {
            public string work_email { get; set; }
        }

        public class PowerSchoolStaffAddress
        {
            public PowerSchoolHomeAddress home { get; set; }
        }

        public class PowerSchoolHomeAddress
        {
            public string street { get; set; }
            public string city { get; set; }
            public string state_province { get; set; }
            public string postal_code { get; set; }
        }

        public class PowerSchoolStaffPhone
        {
            public string home_phone { get; set; }

        }

        public class PowerSchoolLunchInfo
        {
            public string lunch_id { get; set; }
        }

        public class PowerSchoolStaffSchoolAffiliations
        {
            /// <summary>
            /// With the converter, a staff member with a single school affiliation still yields a
            /// list.
            /// </summary>
            [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStaffSchoolAffiliation>))]
            public List<PowerSchoolStaffSchoolAffiliation> school_affiliation { get; set; }
        }

        public class PowerSchoolStaffSchoolAffiliation
        {
            public string school_id { get; set; }
            public string type { get; set; }
            public string status { get; set; } 
        }
        #endregion

        #region PowerSchool Schools

        /// <summary>
        /// The path is schools, then school, with the same single-or-array handling.
        /// </summary>
        public class PowerSchoolSchoolContainer
        {
            public PowerSchoolSchoolList schools { get; set; }//1.1 
        }

        public class PowerSchoolSchoolList
        {
            [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolSchoolDetail>))]
            public List<PowerSchoolSchoolDetail> school { get; set; }//begin 
        }

        public class PowerSchoolSchoolDetail
        {
            public string id { get; set; }
            public string name { get; set; }
            public string school_number { get; set; }
            public string state_province_id { get; set; }
            /// <summary>
            /// Grade bounds are strings as sent, and no range check is done here.
            /// </summary>
            public string low_grade { get; set; }
            public string high_grade { get; set; }
            public PowerSchoolAddress addresses { get; set; }
            public PowerSchoolPhone phones { get; set; }
        }
#endregion

        #region PowerSchool District
        /// <summary>
        /// A district response holds exactly one object, so there is no list or converter at this
        /// level.
        /// </summary>
        public class PowerSchoolDistrictContainer
        {
            public PowerSchoolDistrictDetail district { get; set; }//1.1 
        }

        public class PowerSchoolDistrictDetail
        {
            public string uuid { get; set; }
            public string name { get; set; }
            public string district_number { get; set; }
            public PowerSchoolAddress addresses { get; set; }
            public PowerSchoolPhone phones { get; set; }
        }

        #endregion
        

        #region PowerSchool Ext
        /// <summary>
        /// An extension response carries one student, identified by id, plus its table extension
        /// data; it is not a list.
        /// </summary>
        public class PowerSchoolStudentExt
        {
            public PowerSchoolStudentDetailExt student { get; set; }//1.1 
        }
        public class PowerSchoolStudentDetailExt
        {
            public string id { get; set; }
            public PowerSchoolExtensionData _extension_data { get; set; }
            

        }

        public class PowerSchoolExtensionData
        {
            public PowerSchoolTableExtension _table_extension { get; set; }
        }

        /// <summary>
        /// recordFound is the only boolean in these classes, and name identifies the extension
        /// table.
        /// </summary>
        public class PowerSchoolTableExtension
        {
            public bool recordFound { get; set; }
            /// <summary>
            /// The converter lets a table with a single field still yield a list.
            /// </summary>
            [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolExtensionField>))]
            public List<PowerSchoolExtensionField> _field { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Each field is a name, type and value triple, and the value stays a string whatever its
        /// type says.
        /// </summary>
        public class PowerSchoolExtensionField
        {
             public string name { get; set; }
             public string type { get; set; }
             public string value { get; set; }
        }
        #endregion

        /// <summary>
        /// This class is a private nested copy with the same logic as the one in OneRoster, because
        /// each outer class can only reach its own nested converter from its attributes. It turns
        /// one JSON object into a one-item list and passes arrays through as lists.
        /// </summary>
        class SingleOrArrayConverter<T> : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(List<T>));
            }

            /// <summary>
            /// For example, {"a":1} becomes a one-element list and [x,y] a two-element list.
            /// ToObject runs with default settings rather than those of the serializer passed in.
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
}
