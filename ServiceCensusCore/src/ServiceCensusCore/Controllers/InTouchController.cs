/*
 * Serves a client integration over a trusted session opened under a fixed API user. It returns
 * balance-owing transactions as fines, the Charge_Type choices as fine types and the user Location
 * choices as locations, and it applies posted payments to existing charges. Each read route builds
 * its list in a private helper that logs and returns an empty list on failure, then ends the
 * web-session request and serializes the list to JSON. Update returns "True" or "False" from
 * UpdateCharges, or an empty string when the request itself cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using MqUtilsNET;
using MqCenCore;
using MqCenCore.InTouchRequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Provides fines, fine types and locations, and applies charge updates.
    /// </summary>
    public class InTouchController : Controller
    {
        /// <summary>
        /// Gets any updates.
        /// </summary>
        /// <returns>System.String.</returns>
        [Authorize]
        public string Get()
        {
            List<FineResponse> ret = new List<FineResponse>();
            try
            {
                MqCensusSessionCore session = GetSession(true);
                ret = GetFines(session);

                // Ends the web-session request only after the fines were built; an exception skips
                // it.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VNString.JSON_Serialize(ret);
        }

        /// <summary>
        /// With authorized true, opens a new trusted session on each call from the session file
        /// named in the service logon info.
        /// </summary>
        private MqCensusSessionCore GetSession(bool authorized)
        {
            if(authorized)
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();
                session.OpenTrustedSession("apisvc", logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER");
                return session;
            }

            return WebSessionProxy.Get(Request);
        }

        /// <summary>
        /// Gets all fine types.
        /// </summary>
        /// <returns>System.String.</returns>
        [Authorize]
        public string Items()
        {
            List<FineTypeResponse> ret = new List<FineTypeResponse>();
            try
            {
                MqCensusSessionCore session = GetSession(true);
                ret = GetFineTypes(session);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VNString.JSON_Serialize(ret);
        }

        /// <summary>
        /// Gets all locations.
        /// </summary>
        /// <returns>System.String.</returns>
        [Authorize]
        public string Locations()
        {
            // route : https://localhost/inTouch/locations

            List<LocationResponse> ret = new List<LocationResponse>();
            try
            {
                MqCensusSessionCore session = GetSession(true);
                ret = GetLocations(session);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VNString.JSON_Serialize(ret);
        }

        /// <summary>
        /// Updates the charges (DTS_Transactions).
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>System.String.</returns>
        [Authorize]
        [HttpPost]
        public string Update(ChargeUpdatesRequest request)
        {
            string ret = "";
            try
            {
                MqCensusSessionCore session = GetSession(true);
                // A null request throws here and gives an empty string. A null charge list throws
                // inside UpdateCharges and gives "False". This route does not end the web-session
                // request.
                ret = UpdateCharges(session, request.chargeUpdates).ToString();
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        private List<FineResponse> GetFines(MqCensusSessionCore session)
        {
            List<FineResponse> ret = new List<FineResponse>();
            try
            {
                MoneyTransactionCollection trans = new MoneyTransactionCollection(session);
                // Only transactions with a balance still owing are loaded, so settled charges
                // never appear as fines.
                trans.Load_BalanceOwing();
                ret = trans.Convert<List<FineResponse>>();
            }
            catch(System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret; 
        }

        private List<FineTypeResponse> GetFineTypes(MqCensusSessionCore session)
        {
            List<FineTypeResponse> ret = new List<FineTypeResponse>();
            try
            {
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Transactions);
                // Fine types come from the choice list of the Charge_Type field in the
                // Transactions project, turned into response objects by ChoiceListConverter.
                List<CyneZo.ChoiceValue> choices = proj.Fields.GetField(VNAction.DtsFields.Charge_Type).ChoiceValues.GetAllChoices();
                ChoiceListConverter converter = new ChoiceListConverter();
                ret = converter.Convert<List<FineTypeResponse>>(choices);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        private List<LocationResponse> GetLocations(MqCensusSessionCore session) 
        {
            List<LocationResponse> ret = new List<LocationResponse>();
            try
            {
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Users);
                // Locations are the choice values of the Location field in the Users project, not
                // records of their own.
                List<CyneZo.ChoiceValue> choices = proj.Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues.GetAllChoices();
                ChoiceListConverter converter = new ChoiceListConverter();
                ret = converter.Convert<List<LocationResponse>>(choices);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Starts true and turns false once any converted payment fails to apply. Requests whose
        /// fine ID is unknown, or whose payment does not convert, are skipped without changing the
        /// result.
        /// </summary>
        private bool UpdateCharges(MqCensusSessionCore session, List<ChargeUpdateRequest> chargeUpdates)
        {
            bool ret = true;
            try
            {
                foreach (ChargeUpdateRequest request in chargeUpdates)
                {
                    MoneyTransactionCollection charges = new MoneyTransactionCollection(session);
                    // The full collection is reloaded for each request item, so every item is
                    // checked against freshly loaded charges.
                    charges.Load();
                    if (charges.Exists(request.fineId))
                    {
                        MoneyTransaction charge = charges.Get(request.fineId);
                        if (charge != null)
                        {
                            MoneyTransactionPayment pay = new MoneyTransactionPayment();
                             if(pay.Convert(request) && !charge.ApplyPayment(pay))
                            {
                                ret = false;
                            }
                          
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // An exception stops the loop; items handled before it are not rolled back here.
                ret = false;
            }
            return ret;
        }
    }
}
