/*
 * Opens and caches authorized Google Admin Directory clients, one per integration ID. OpenSession
 * is the interactive path: it runs the OAuth authorization-code flow through an MVC controller and
 * saves the access and refresh tokens on the rule's record. If no usable token exists, it returns
 * the consent URL to redirect to instead. OpenSessionNonInteractive only uses stored credentials
 * and reports false when a browser logon is needed. Both paths add the new DirectoryService to
 * this instance's dictionary and then load the organization through a GoogleConnector. Get and
 * Exists read only that dictionary, so a session must be opened on the same dispatcher before Get
 * can return a service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore
{
	// Reference https://developers.google.com/admin-sdk/directory/v1/quickstart/dotnet
	public class GSessionDispatcher
	{
		/// <summary>
		/// Sent as the application name on every DirectoryService this class builds.
		/// </summary>
		const string ApplicationName = "VIZOR";
		/// <summary>
		/// Read only by Get(AssetBase), to find the asset's stored record and its integration
		/// source.
		/// </summary>
		private readonly MqCensusSessionCore _session;

		//the key is the Integration ID
		private Dictionary<int, DirectoryService> _GoogleDirServices = new Dictionary<int, DirectoryService>();

		public GSessionDispatcher(MqCensusSessionCore session)
		{
			this._session = session;
		}


		/// <summary>
		/// Returns Result true with an empty Redirect once a service is cached. Returns Result
		/// false with Google's consent URL when no stored token can be used. Returns the NotEnabled
		/// page for a null or disabled rule, or for any exception, which is logged and not
		/// rethrown.
		/// </summary>
		public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller)
		{
			// This default covers every failure path, including the catch below, so callers always
			// receive a page to redirect to.
			StandardResponse response = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
			try
			{
				if (importRule != null && importRule.Enabled)
				{
					// X Initialize the flow data
					AppFlowMetadata appFlowMetadata = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey, importRule.Configuration);
					importRule.Logger.LogInformation("Authentication AppFlowMetadata was retrieved or created for the tenant:" + importRule.TenantID);
					VZAuthorizationCodeWebApp appWeb = new VZAuthorizationCodeWebApp(controller, appFlowMetadata);
					importRule.Logger.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID);
					// Uses a stored token for the rule's flow data when there is one; otherwise
					// the result has no Credential and carries a RedirectUri instead.
					AuthorizationCodeWebApp.AuthResult result = await appWeb.AuthorizeAsync(System.Threading.CancellationToken.None);
					if (result.Credential != null)
					{ //Clent is authentcated, now we will validate
						importRule.Logger.LogInformation("Google Directory Service was opened successfully with a token issued on:" + result.Credential.Token.IssuedUtc + "\n   for user:" + result.Credential.UserId);
						DirectoryService service = new DirectoryService(new BaseClientService.Initializer()
						{
							HttpClientInitializer = result.Credential,
							ApplicationName = ApplicationName,
						});

						//save the credentials - emulating the way the connector does it.
						MqCenCore.Oauth2 oauthToken = new Oauth2(importRule.ID, importRule.Session, false);
						// Stores both tokens on the rule's DtsRecord, which the interactive path
						// needs and the non-interactive path does not do.
						oauthToken.SaveToken(result.Credential.Token.AccessToken, result.Credential.Token.RefreshToken, importRule.DtsRecord);

						//Pass this to the GoogleConnector
						response.Result = true;
						response.Redirect = "";
						// Dictionary.Add throws if this integration ID is already cached; the
						// catch below then logs that exception.
						_GoogleDirServices.Add(importRule.ID, service);
						// Runs inside this call, so the organization load finishes before the
						// response is returned, and its exceptions reach the catch.
						OnAfterOpenSession(service, importRule);
					}
					else
					{
						string s = "No token found. Could not authenticate with Google. Redirecting to:\n" + result.RedirectUri +"\nIntegration: "+ importRule.ID;
						importRule.Logger.LogInformation(s, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
						MqEventLog.LogWarning(s, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
						// The caller sends the browser here for Google consent; Result stays
						// false.
						response.Redirect = result.RedirectUri;
					}
				}
				else
				{
					MqEventLog.LogInformation("Integration with Google is not enabled or invalid.", MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
				}

			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}

			return response;
		}


		/// <summary>
		/// This method gets the data from the already stored token and retrives a session object for the Google Directory Service
		/// If it does not find the service, it returns false;
		/// </summary>
		/// <param name="importRule"></param>
		/// <param name="gClient"></param>
		/// <param name="urlPageToAuthorize"></param>
		public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, GSuiteClient gClient, Uri urlPageToAuthorize)
		{
			// Becomes true only when a service for the rule's ID is cached, whether it already was
			// or this call adds it.
			bool response = false;
			try
			{
				if (importRule != null && importRule.Enabled)
				{
					// An existing session returns before any token check, so a second call never
					// reaches the Add below.
					if (_GoogleDirServices.ContainsKey(importRule.ID))
					{
						response = true;
						return response;
					}
					// X Initialize the flow data
					if (!String.IsNullOrEmpty(importRule.Configuration))
					{
						AppFlowMetadata appFlowMetadata = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey, importRule.Configuration);
						importRule.Logger.LogInformation("Authentication AppFlowMetadata was retrieved or created for the tenant:" + importRule.TenantID);
						// Takes the authorization page as a URL because no controller is available
						// on this path.
						VZAuthorizationCodeWebApp appWeb = new VZAuthorizationCodeWebApp(urlPageToAuthorize, appFlowMetadata);
						importRule.Logger.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID);
						AuthorizationCodeWebApp.AuthResult result = await appWeb.AuthorizeAsync(System.Threading.CancellationToken.None);
						if (result.Credential != null)
						{ //Clent is authenticated, now we will validate
							importRule.Logger.LogInformation("Google Directory Service was opened successfully with a token issued on:" + result.Credential.Token.IssuedUtc + "\n   for user:" + result.Credential.UserId);
							DirectoryService service = new DirectoryService(new BaseClientService.Initializer()
							{
								HttpClientInitializer = result.Credential,
								ApplicationName = ApplicationName,
							});

							//Pass this to the GoogleConnector
							response = true;
							// No token is saved on this path; the credential lives only inside the
							// cached service.
							_GoogleDirServices.Add(importRule.ID, service);
							OnAfterOpenSession(service, importRule);
						}
						else
						{
							string s = "No token found. Could not authenticate with Google. An interactive logon is needed.\nIntegration: " + importRule.ID;
							importRule.Logger.LogInformation(s, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
							MqEventLog.LogWarning(s, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
						}
					}
					else
					{
						// An empty Configuration leaves no flow data to build, so it is reported
						// the same way as a missing token.
						string s = "No token found. Could not authenticate with Google. An interactive logon is needed.\nIntegration: " + importRule.ID;
						importRule.Logger.LogInformation(s, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
						MqEventLog.LogWarning(s, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
					}
				}
				else
				{
					MqEventLog.LogInformation("Integration with Google is not enabled or invalid.", MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
				}

			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}

			return response;
		}


		/// <summary>
		/// Returns null and logs a warning when no session was opened for the ID, so callers must
		/// check for null.
		/// </summary>
		public DirectoryService Get(int integrationID)
		{
			DirectoryService service = null;
			if (!_GoogleDirServices.ContainsKey(integrationID))
			{
				MqEventLog.LogWarning("No Google session opened found for integrationID: " + integrationID, MqEventLog.EventLogLevel.Normal_CurrentLogLevel);
			}
			else
			{
				service = _GoogleDirServices[integrationID];
			}
			return service;

		}

		public DirectoryService Get(AssetBase asset)
		{
			DirectoryService service = null;
			int assetID = asset.ID;
			// An ID of zero or below gives null without any record lookup.
			if (assetID > 0)
			{
				// The integration is read from the asset's stored record in the Assets project,
				// not from the asset object.
				DtsRecord assetRec = _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetID, false);
				if (assetRec != null)
				{
					// IntegrationSource holds the integration ID that keys the cache.
					int integrationID = assetRec.GetFieldValueL(Asset.DtsFields.IntegrationSource);
					service = Get(integrationID);
				}
			}
			return service;
		}


		public bool Exists(int integrationID)
		{
			return _GoogleDirServices.ContainsKey(integrationID);
		}

		/// <summary>
		/// The asset record's IntegrationSource decides whether to open a session; the opening
		/// itself uses importRule and caches the service under importRule.ID.
		/// </summary>
		public async Task<StandardResponse> OpenSessionIfNeeded(Asset asset, ImportRule importRule, Controller controller, GSuiteClient gClient)
		{
			StandardResponse response = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };

			//Determine the integration
			int integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);

			if (!Exists(integrationID))
			{
				response = await OpenSession(importRule, controller);
			}
			else
			{
				// Already cached: success with no redirect and no new authorization.
				response.Result = true;
				response.Redirect = "";
			}

			return response;
		}

		/// <summary>
		/// Builds a connector on the new service and loads the organization; both open paths call
		/// this after a successful open.
		/// </summary>
		private void OnAfterOpenSession(DirectoryService directoryService, ImportRule importRule)
		{
			GoogleConnector connector = new GoogleConnector(importRule, directoryService);
			connector.LoadOrganization();
		}
	}
}
