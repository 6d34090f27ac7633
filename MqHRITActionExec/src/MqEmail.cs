/*
 * Queues an email for an email action. The sender, recipients, copy list, subject and body stored
 * on the action are run through macro resolution. Depending on the execute mode, the message is
 * then logged, written as a new row of tblMailQueue, or both. HandleSendEmail is the entry point,
 * called from StartAction, and AddMailQueueRow is the private helper that writes the row through
 * an ADO recordset. Afterwards the action row is marked complete and saved to the actions data
 * store.
 */
using System;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using MqCenInt;
using MqSQL10;
using ADODB;

namespace MqHRITActionExec
{
    class MqEmail
    {
        /// <summary>
        /// Returns the result of saving the action. Returns false when either address is empty or
        /// anything throws; the error is logged, not rethrown. The empty-address check runs on the
        /// raw values, before macros are resolved.
        /// </summary>
        public bool HandleSendEmail(IMqCenApp cenApp, CMqProject actionsProject, VNAction actTemp, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool okay = false;
                actTemp.ExecStart = DateTime.Now;	//done
                cenDSConnectionReturnEnum returnDefault = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;

                if ((actTemp.EmailTo != "") &&(actTemp.EmailFrom != ""))	//if there is a recepient or a sender
                {
                    // The new queue ID is reserved before macro resolution. It is only used if the
                    // mode writes a row.
                    int newId = MqCenUtils.GetNewID(actionsDB.GetConnection(ref returnDefault), "tblMailQueue", Constants.FLD_ID);
                    MqMacroHelper macroHelper = new MqMacroHelper();
                    // Each resolved value is written back onto the action, so the row saved below
                    // holds resolved text instead of the macros.
                    actTemp.EmailTo = macroHelper.ResolveMacros(actTemp.EmailTo, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailFrom = macroHelper.ResolveMacros(actTemp.EmailFrom, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailCc = macroHelper.ResolveMacros(actTemp.EmailCc, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailSubject = macroHelper.ResolveMacros(actTemp.EmailSubject, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailBody = macroHelper.ResolveMacros(actTemp.EmailBody, false, actTemp.ID, actionsProject, cenApp);

                    // LogEvenIfDisabled matches both this test and the next one, so it logs and
                    // also queues the mail. LogOnly only logs, and Actions only queues.
                    if (execMode == ExecutableActions.ExecuteMode.LogOnly || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                    {
                        MqLogToFile logToFile = new MqLogToFile(cenApp);
                        logToFile.LogAction("Running Action " + actTemp.ID + " in log mode - Email would have been sent to " + actTemp.EmailTo + " from " + actTemp.EmailFrom + " with subject: " + actTemp.EmailSubject + "; and body: " + actTemp.EmailBody);
                    }

                    if (execMode== ExecutableActions.ExecuteMode.Actions || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                        AddMailQueueRow(newId, actTemp.EmailFrom, actTemp.EmailTo, actTemp.EmailCc, actTemp.EmailSubject, actTemp.EmailBody, "", actTemp.EmailBodyIsHTML, "", 0, false, actionsDB);
                    // Reached for every mode once both addresses are present, including a mode
                    // that matches neither test above.
                    actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                    actTemp.ExecEnd = DateTime.Now;
                    okay = actTemp.Save(actionsDB);
                }
                else
                {
                    MqEventLog.LogWarning("There must be both a recipient and a sender for the email (Action ID: " + actTemp.ID + ")");
                }
                return okay;

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// The two flags are stored as integer 0 or 1.
        /// </summary>
        private void AddMailQueueRow(int id, string from, string recipients, string cc, string subject, string bodyText, string attachments, bool htmlBody, string replyTo, int messageID, bool requireReceipt, CMqDataStore actionsDat)
        {
            int htlBody = 0;
            if (htmlBody)
                htlBody = 1;
            int requireRecpt = 0;
            if (requireReceipt)
                requireRecpt = 1;
            
            Recordset rsNew = new Recordset();
            cenDSConnectionReturnEnum returnDefault = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
            // WHERE 0=1 returns the table's columns with no rows. This gives an empty keyset
            // recordset with optimistic locking that AddNew can append to.
            rsNew.Open("SELECT * FROM " + MqCenUtils.BracketString("tblMailQueue") + " WHERE 0=1", actionsDat.GetConnection(ref returnDefault), CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, (int)CommandTypeEnum.adCmdText);
            // Field names and values are paired by position. Both arrays must keep the same order
            // and length, eleven entries each.
            object[] aFlds = new object[] {Constants.FLD_ID, Constants.FLD_FROM, "tRecipients", Constants.FLD_CC, Constants.FLD_SUBJECT, Constants.FLD_BODY_TEXT,
                    Constants.FLD_mATTACHMENTS, Constants.FLD_HTML_BODY, Constants.FLD_REPLY_TO, Constants.FLD_MESSAGE_ID, Constants.FLD_REQUIRE_RECEIPT};
            object[] aFlds2 = new object[] {id, from, recipients, cc, subject, bodyText,
                    attachments, htlBody, replyTo, messageID, requireRecpt};
            rsNew.AddNew(aFlds, aFlds2);
            rsNew.Close();
        }
    }
}
