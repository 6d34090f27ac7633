/*
 * Finds assets whose expiry date has passed and starts deprovisioning actions for each one.
 * TriggerActions looks up the assets project and the main workflows project, then asks
 * GetExpiredIDs for the IDs of the expired assets. For each returned row it calls
 * VNActionMgr.TriggerExecuteByAsset with the deprovisioning event type.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using MqCenCore;
using MqDBTools404;
using CyneZo;
using MqUtilsNET;

namespace MqHRITActionExec
{
    [ComVisible(false)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ExpiredAssets 
    {
        

        public void TriggerActions(MqCensusSessionCore cenSession) 
        {
            VNActionMgr actionMgr = new VNActionMgr();
            VNProject projAssets = cenSession.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_ASSETS_MAIN);
            VNProject projActions = cenSession.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_MAIN_WORKFLOWS);
            DataSet expiredIDs = GetExpiredIDs(projAssets);
            // Null comes back only when the expiry-date field is not defined or the query throws,
            // and only then is the debug message logged; a result with zero rows just skips the
            // loop.
            if (expiredIDs != null)
            {
                if (expiredIDs.Tables.Count > 0)
                {
                    foreach (DataRow row in expiredIDs.Tables[0].Rows)
                    {
                        // Both data stores are the workflow data store of their project, and the
                        // asset ID is read from the nID column (Asset.FLD_ID) through IfNullL.
                        actionMgr.TriggerExecuteByAsset(projAssets.DataStore(VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE).MQDataStore, projActions.DataStore(VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE).MQDataStore,
                              MqCenUtils.IfNullL(row[Asset.FLD_ID]), actionEventType.deprovisioning, cenSession.CenSessionApp);
                    }
                }
            }
            else
            {
                MqEventLog.LogInformationDebug("No expired assets to process.");
            }
        }


        private DataSet GetExpiredIDs(VNProject projAssets)
        {
            try
            {
                //provisioning
                DataSet dsExpired = null;

                VNDataStore datastore = projAssets.DataStore(VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE);
 
                Field fExpiryDate = projAssets.Fields.GetField(Asset.DtsFields.ExpiryDate);
                if (fExpiryDate != null)
                {
                    // The current time is passed through FormatValue together with the data
                    // store's provider type, so the literal is built for that provider; a matching
                    // row must also have Asset_Sub_status = 1.
                    string sqlSelect = @"SELECT [" + Asset.FLD_ID + @"] FROM [tblDts]" +
                                   @" WHERE [" + fExpiryDate.Name + @"] <=" 
                                   + MqCenUtils.FormatValue(DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT),
                                                             109, datastore.ProviderType, false)

                                   + @" AND [Asset_Sub_status] = 1";
                       
                    dsExpired = datastore.ExecuteQuery(sqlSelect);

                }

                return dsExpired;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return null;
            }
        }

       
    }
}
