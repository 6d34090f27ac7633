using Google.Apis.Auth.OAuth2.Flows;
using System;
using System.Web.Mvc;
using GSuiteAPI;
using CyneZo;
using MqUtilsNET;
using MqCenCore;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    /// <summary>
    /// Base class for class that handles authentication using ASP.NET MVC.
    /// A custom implementation of this class allows developers to provide user IDs 
    /// and specify what the Auth Callback URL should be.
    /// </summary>
    /// <remarks>
    /// This class is abstract rather than concrete since different projects 
    /// will following different authentication patterns.  For instance,
    /// some projects may use GAE, which provides a method to get the current
    /// user, while other projects may require the users to pass in the user 
    /// (or some other identifier).
    /// </remarks>
    public abstract class FlowMetadata
    {
        /// <summary>
        /// Provides an ID for the current user.  This does not necssarily need
        /// to be a unique identifier.  See comment for UserId in the Credentials
        /// class for more details.
        /// </summary>
        /// <returns>A string identifier for the user.</returns>
        public abstract string GetUserId(Controller controller);


        /// <summary>
        /// Gets the Uri of AuthCallback controller that should handle the authorization.
        /// </summary>
        public virtual string AuthCallback
        {
            // The base value is descriptive text, not a usable path, so any subclass used in a
            // real flow must override AuthCallback with its callback route.
            get { return "url always overwritten by implementation class, like: /AuthCallback/IndexAsync"; }
        }

     

        /// <summary>
        /// Gets the authorization code flow.
        /// </summary>
        public abstract IAuthorizationCodeFlow Flow { get; }
    }
}
