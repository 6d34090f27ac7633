/*
 * Answers feature queries against the features of the request's web session. One route reports
 * whether a single feature is present, and the other lists all features as JSON. Neither route
 * catches exceptions, so a missing session or a failed lookup surfaces as a request error.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{   
    public class FeaturesController : Controller
    {
        /// <summary>
        /// Determines whether is enabled the specified identifier. Value should always be true or false.
        /// Route example : https://localhost/features/isenabled/:id
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>System.String.</returns>
        [HttpGet]
        public string IsEnabled(string id)
        {
            bool ret = false;
            MqCensusSessionCore session = WebSessionProxy.Get(Request);
            int searchID = MqCenUtils.IfNullL(id);
            // An id that yields a value of zero or less skips the lookup and returns "False". The
            // reply is bool.ToString, so only "True" or "False" come back.
            if(searchID > 0)
            {
                ret = session.Features.Exists((GroupFeature.Features)searchID);
            }
            return ret.ToString();
        }

        /// <summary>
        /// Gets all features.
        /// </summary>
        /// <returns>System.String.</returns>
        [HttpGet]
        public string GetAll()
        {
            List<RequestEntities.Feature> ret = new List<RequestEntities.Feature>();
            MqCensusSessionCore session = WebSessionProxy.Get(Request);
            FeatureCollection features = session.Features;
            foreach(MqCenCore.Feature f in features)
            {
                RequestEntities.Feature feat = new RequestEntities.Feature();
                feat.ID = (int)f.ID;
                feat.Name = f.Name;
                // Keeps the first feature seen for each ID, so a repeated ID with another name is
                // dropped.
                if (!ret.Exists(x => x.ID == feat.ID))
                {
                    ret.Add(feat);
                }
            }
            
            return VNString.JSON_Serialize(ret);
        }

       
    }
}
