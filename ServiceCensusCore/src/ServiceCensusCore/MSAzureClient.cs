/*
 * Sets up the OWIN authentication pipeline. ConfigureAuthentication reads the Azure enable setting
 * and publishes it as a global. Only when that value is 1 and an Azure login import rule exists
 * with a client id and redirect URI does it call InitMSAuth, which registers cookie sign-in plus
 * OpenID Connect against the tenant's authority. OnAuthenticationFailed handles failed sign-ins
 * from that middleware, while SetAuth separately registers an OAuth authorization server with a
 * /token endpoint and bearer-token authentication. Each method logs and swallows exceptions, so a
 * failed setup leaves the app running without those handlers.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;
using MqCenCore;
using MqUtilsNET;
using Owin;

namespace ServiceCensusCore
{
	/// <summary>
	/// Settings handed to InitMSAuth; Authority is the import rule's service URL used as a format
	/// string with the tenant id substituted.
	/// </summary>
	public class MSAzureAuthInfo
	{
		public string Authority { get; set; }
		public string ClientId { get; set; }
		public string TenantId { get; set; }
		public string RedirectUri { get; set; }
		public string SecretId { get; set; }

		public string RedirectUriToken { get; internal set; }
	}

	public class MSAzureClient
	{
		private const string MSAUTH_IDENTITY_PATH = "/MSAuth/GetIdentity";

		/// <summary>
		/// Set by InitMSAuth to the redirect URI registered with OpenID Connect.
		/// </summary>
		string _redirectURL = "";
		public void ConfigureAuthentication(IAppBuilder app, MqCensusSessionCore session)
		{
			try
			{
				// Any value other than 1 leaves Azure sign-in off. The value is stored in
				// GlobalVariables under the setting's name whether or not sign-in is enabled.
				int enableAzure = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MSAZURE_ENABLE));
				MqEventLog.LogInformation("MSAzureClient.Startup Initializing Azure Authentication. Should be enabled?:" + enableAzure);
				GlobalVariables.Set(ConfigurationItemManager.Setting.MSAZURE_ENABLE.ToString(), enableAzure);

				if (enableAzure == 1)
				{
					//if we are disabled, don't init the misas auth, no need to do anything

					ImportRule ir = ImportRuleCollection.Get(ImportRule.ImpRuleID.LOGIN_AZURE_MSA, session);
					if (ir != null)
					{
						// The redirect URI is the public URL combined with /MSAuth/GetIdentity,
						// which is where the identity provider sends the user back.
						MSAzureAuthInfo settings = new MSAzureAuthInfo()
						{
							ClientId = ir.ClientID,
							TenantId = ir.TenantID,
							Authority = String.Format(CultureInfo.InvariantCulture, ir.ServiceURL, ir.TenantID),
							RedirectUri = URI.Combine(session.PublicURL(), MSAUTH_IDENTITY_PATH),
						};

						MqEventLog.LogInformation("ServiceCensusCore.Startup Initializing Azure Auth with params clientId:" + settings.ClientId + ", tenantId:" + settings.TenantId + ", redirectURL:" + settings.RedirectUri);
						// Both the client id and the redirect URI must be non-empty before any
						// middleware is registered.
						if ((settings.ClientId != "") && (settings.RedirectUri != ""))
						{
							this.InitMSAuth(app, settings);
							MqEventLog.LogInformation("InitMSAuth finished");
						}
					}
				}
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
		}
		private void InitMSAuth(IAppBuilder app, MSAzureAuthInfo authInfo)
		{
			try
			{
				IdentityModelEventSource.ShowPII = true;

				// Cookie middleware is registered first and made the default sign-in type, so the
				// identity from the OpenID Connect token is kept in a cookie; both stages use the
				// System.Web cookie manager.
				app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);
				app.UseCookieAuthentication(new CookieAuthenticationOptions { CookieManager = new Microsoft.Owin.Host.SystemWeb.SystemWebCookieManager() });
				_redirectURL = authInfo.RedirectUri;

				//The stuff bellow is from https://github.com/Azure-Samples/active-directory-dotnet-webapp-openidconnect/blob/master/ProjectFiles/Startup.Auth.cs
				MqEventLog.LogInformation("redirect url:" + _redirectURL);
				// Only an id_token is requested, with openid and profile scopes, so sign-in yields
				// identity claims but no access token. The issuer is validated, and the same URI
				// is used for sign-in and sign-out redirects.
				app.UseOpenIdConnectAuthentication(
					 new OpenIdConnectAuthenticationOptions
					 {
						 ClientId = authInfo.ClientId,
						 Authority = authInfo.Authority,
						 RedirectUri = authInfo.RedirectUri,
						 PostLogoutRedirectUri = authInfo.RedirectUri,
						 Scope = "openid profile",
						 ResponseType = "id_token",
						 TokenValidationParameters = new TokenValidationParameters { ValidateIssuer = true },
						 Notifications = new OpenIdConnectAuthenticationNotifications
						 {
							 AuthenticationFailed = OnAuthenticationFailed,
						 },
						 CookieManager = new Microsoft.Owin.Host.SystemWeb.SystemWebCookieManager()
					 }
				 );
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
		}

		/// <summary>
		/// Logs every failure. When the message carries error code IDX21323, it takes over the
		/// response by redirecting back to the request URI and issuing a new challenge, so sign-in
		/// starts again. Other failures are left to the middleware's default handling because
		/// HandleResponse is not called for them.
		/// </summary>
		private Task OnAuthenticationFailed(AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> context)
		{
			MqEventLog.LogError("auth Failed");
			MqEventLog.LogError(context.Exception.Message);
			MqEventLog.LogWarning("Area you trying to do a Login with crossed Domain Cookies? Login with Azure on localhost only Works on Firefox.");
			var completeTask = false;
			try
			{
				//Check for SameSite Plattform support boundry condition.
				//https://github.com/aspnet/AspNetKatana/issues/353#issuecomment-439990172
				//fixed on: https://github.com/aspnet/AspNetKatana/issues/359
				if (context.Exception.Message.Contains("IDX21323"))
				{
					//Bounce Reginal Check.
					context.HandleResponse();
					string address = context.Request.Uri.ToString();
					context.OwinContext.Response.Redirect(address);
					context.OwinContext.Authentication.Challenge();
					completeTask = true;
				}
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}
			// The boolean result only records whether the retry path ran; HandleResponse is what
			// changes the middleware's behaviour.
			return Task.FromResult(completeTask);
		}

		public void SetAuth(IAppBuilder app)
		{
            // Tokens issued at /token last one day, and validation of token requests is delegated
            // to AuthorizationProvider.
            OAuthAuthorizationServerOptions OAuthServerOptions = new OAuthAuthorizationServerOptions()
			{
				AllowInsecureHttp = true,
				TokenEndpointPath = new PathString("/token"),
				AccessTokenExpireTimeSpan = TimeSpan.FromDays(1),
				Provider = new AuthorizationProvider() // Configures the Authorization server
			};

			// Enable the application to use bearer tokens to authenticate users
			app.UseOAuthAuthorizationServer(OAuthServerOptions);
			app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

			System.Web.Http.HttpConfiguration config = new System.Web.Http.HttpConfiguration();
			WebApiConfig.Register(config);
		}



	}



}
