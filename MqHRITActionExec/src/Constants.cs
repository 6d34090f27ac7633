using System;
using System.Linq;

namespace MqHRITActionExec
{
    public class Constants
    {

        // Employee Status values
        public const int EMP_STATUS_TERMINATED = 3; //Defines constants for the Recruiting Employee Status Table.

        /// <summary>
        /// Column names as stored in the data store tables.
        /// </summary>
        public static readonly string FLD_ID = "nID";
        public static readonly string FLD_FROM = "tFrom";
        public static readonly string FLD_CC = "mCC";
        public static readonly string FLD_SUBJECT = "tSubject";
        public static readonly string FLD_BODY_TEXT = "mBodyText";
        public static readonly string FLD_mATTACHMENTS = "mAttachments";
        public static readonly string FLD_HTML_BODY = "bHTMLBody";
        public static readonly string FLD_REPLY_TO = "tReplyTo";
        public static readonly string FLD_MESSAGE_ID = "nMessageID";
        public static readonly string FLD_REQUIRE_RECEIPT = "bRequireReceipt";

        
        /// <summary>
        /// Each fragment carries its own surrounding spaces so the fragments can be concatenated
        /// without adding separators.
        /// </summary>
        public static readonly string SQL_SELECT = " SELECT ";
        public static readonly string SQL_FROM = " FROM ";
        public static readonly string SQL_AND = " AND ";
        public static readonly string SQL_EQUAL = " = ";
        public static readonly string SQL_WHERE = " WHERE ";
        /// <summary>
        /// The placeholders are column, table, field and value. The value is inserted as is, so a
        /// text value must bring its own quotes.
        /// </summary>
        public static readonly string SQL_SELECT_FROM_WHERE_EQUAL = "SELECT {0} FROM {1} WHERE {2} = {3}";
        public static readonly string SQL_ALL = "*";


        public static readonly string TBL_FIELD_MACRO_TRANSF = "tblFieldMacroTransf";
        public static readonly string FLD_FIELD_TYPE = "tFieldType";
        public static readonly string FLD_TEXT_TO_REPLACE = "mTextToReplace";
        public static readonly string FLD_TRANSFORMATION = "mTransformation";

        public static readonly string FLD_TRANSFTYPE = "nTranfType";

        // Value to compare Asset State field to determine if a Helpdesk Action has
        // been completed.
        public static readonly string HD_CLOSED_STATE_VALUE = "Closed";

        // Value to compare CM Action Status field to determine if a CM Service Desk
        // Action has been completed.
        public static readonly string CM_CLOSED_STATE_VALUE = "Closed";

        // Specifies the delimiter that's to be used by the Recordset Manager's
        // Get Info method to separate a field name from a single value.
        public static readonly string REC_MGR_FLD_VAL_DELIM = "=";

        // Specifies the delimiter that's to be used by the Recordset Manager's
        // to separate a field name/value pair from a set of similar pairs.
        public static readonly string REC_MGR_FLD_DELIM = ";";

        //Actions Templates.
        public const int ACTION_TASK_CREATE_ACCOUNT = 1;
        /// <summary>
        /// These must be compared as numbers. The values 4 and 8 are not defined here.
        /// </summary>
        public const int ACTION_TASK_DISABLE_ACCOUNT = 2;
        public const int ACTION_TASK_DELETE_ACCOUNT = 3;
        public const int ACTION_TASK_ASSIGN_TO_OU = 5;
        public const int ACTION_TASK_ADD_TO_GROUP = 6;
        public const int ACTION_TASK_REMOVE_FROM_GROUP = 7;
        public const int ACTION_TASK_CHANGE_PWD = 9;
        public const int ACTION_TASK_ENABLE_ACCOUNT = 10;
        public const int ACTION_TASK_RESET_PWD = 11;
        public const int ACTION_TASK_SET_HOME_DIR = 12;
     }
}
