using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Cache;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace RecordImporter.Models
{
    /// <summary>
    /// MSAL ITokenCache implementation whose entries live in the static ApplicationDbContext list.
    /// Every instance in the process shares them, and they last only as long as the process.
    /// </summary>
    public class ADALTokenCache : ITokenCache
    {
        /// <summary>
        /// Key matched against UserTokenCache.webUserUniqueId.
        /// </summary>
        private string User;
        private UserTokenCache Cache;

        /// <summary>
        /// Property to determine if the cache has changed and finalization of the operation should occur.
        /// </summary>
        /// 
        /// <value>
        /// True if the cache has unsaved changes, otherwise false
        /// </value>
        public bool HasStateChanged
        {
            get;
            private set;
        }
        //initialize db context for querying and saving data
        public ADALTokenCache()
        {
            // Assigns a fresh empty list to the shared static property only when none exists yet,
            // so the entries every other instance reads are kept.
            if (ApplicationDbContext.UserTokenCacheList == null)
            {
                ApplicationDbContext.UserTokenCacheList = new System.Collections.Generic.List<UserTokenCache>();
            }
        }
        public ADALTokenCache(string user)
        {
            User = user;

            // The list is created lazily, so the lookup below cannot run against null.
            if (ApplicationDbContext.UserTokenCacheList == null)
            {
                ApplicationDbContext.UserTokenCacheList = new System.Collections.Generic.List<UserTokenCache>();
            }
            // Takes the first entry for this user, or null if there is none. When several entries
            // share the id, only the first is ever read.
            Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
            // With no stored entry, null is passed on.
            Deserialize(Cache == null ? null : Cache.cacheBits);
        }


        /// <summary>
        /// Method to be called before ADAL retrieves the token from the cache.
        /// </summary>
        /// 
        /// <param name="args">Contains information about the ADAL client</param>
        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (Cache == null)
            {
                // first time access
                Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
            }
            else
            {   // retrieve latest from the DB
                // Precondition: an entry for User must still exist in the list whenever Cache is
                // non-null. Otherwise FirstOrDefault yields null and reading LastWrite throws. The
                // cache is reloaded only when the stored LastWrite is strictly later.
                if (ApplicationDbContext.UserTokenCacheList.Where(e => e.webUserUniqueId == User).Select(e => new { LastWrite = e.LastWrite }).FirstOrDefault().LastWrite > Cache.LastWrite)
                {
                    Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
                }
            }
            Deserialize(Cache == null ? null : Cache.cacheBits);
        }


        /// <summary>
        /// Method to be called after ADAL completes retrieving the token from the cache.
        /// </summary>
        /// 
        /// <param name="args">Contains information about the ADAL client</param>
        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (HasStateChanged)
            {
                // LastWrite uses local time, and the reload check in BeforeAccessNotification
                // compares against these same local timestamps.
                Cache = new UserTokenCache
                {
                    webUserUniqueId = User,
                    cacheBits = Serialize(),
                    LastWrite = DateTime.Now
                };
               if (Cache.UserTokenCacheId==0)
                    {                        
                    //Add the UserTokenCache for a specific SSO user
                    ApplicationDbContext.UserTokenCacheList.RemoveAll(c => c.webUserUniqueId == User);
                    ApplicationDbContext.UserTokenCacheList.Add(Cache);
                }
                else
                {
                    // Remove matches by reference, so it removes only this exact object.
                    ApplicationDbContext.UserTokenCacheList.Remove(Cache);
                    ApplicationDbContext.UserTokenCacheList.Add(Cache);
                }
                // Cleared after saving so the next access does not add another entry.
                HasStateChanged = false;
            }
        }

        /// <summary>
        /// Method to be called before the ADAL will update information in the cache.  
        /// </summary>
        /// 
        /// <param name="args">Contains information about the ADAL client</param>
        private void BeforeWriteNotification(TokenCacheNotificationArgs args)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        #region ITokenCacheMethods
        /// <summary>
        /// Sets the delegate to be used as a validation method before loading from the cache (e.g. load, read, ...)
        /// </summary>
        /// <param name="beforeAccess">Sets a function to validate the token before the token is retrieved from the cache.</param>
        public void SetBeforeAccess(TokenCacheCallback beforeAccess)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Sets the delegate to be used as notification that the load (read) operation from the cache completed. Use this method to determine whether the cache was updated and persist if necessary.
        /// </summary>
        /// <param name="afterAccess">Sets a function to validate the token after the token was retrieved from the cache.</param>
        public void SetAfterAccess(TokenCacheCallback afterAccess)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Sets the delegate to be used as validation before updating the cache.  (This callback is required for thread safety.)
        /// </summary>
        /// <param name="beforeWrite">Sets a function to validate the token before the token is written to the cache.</param>
        public void SetBeforeWrite(TokenCacheCallback beforeWrite)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Sets the delegate to be used as a validation method before loading from the cache (e.g. load, read, ...)
        /// </summary>
        /// <param name="beforeAccess">The function to be called before a read.</param>
        public void SetBeforeAccessAsync(Func<TokenCacheNotificationArgs, Task> beforeAccess)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Sets the delegate to be used as notification that the load (read) operation from the cache completed. Use this method to determine whether the cache was updated and persist if necessary.
        /// </summary>
        /// <param name="afterAccess">The function to be called after a read.</param>
        public void SetAfterAccessAsync(Func<TokenCacheNotificationArgs, Task> afterAccess)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Sets the delegate to be used as validation before updating the cache.
        /// </summary>
        /// <param name="beforeWrite">The function to be called before a write.</param>
        public void SetBeforeWriteAsync(Func<TokenCacheNotificationArgs, Task> beforeWrite)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Returns a serialized token cache blob.
        /// </summary>
        /// <returns>Always null</returns>
        public byte[] SerializeMsalV3()
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
            return null;

        }

        /// <summary>
        /// Used to deserialze the MSAL v3 state
        /// </summary>
        /// <param name="msalV3State">MSAL serialized V3 blob</param>
        /// <param name="shouldClearExistingCache">Flag indicating if cache should be cleared before deserialize</param>
        public void DeserializeMsalV3(byte[] msalV3State, bool shouldClearExistingCache = false)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Serializes the MSAL v2 state of cache.
        /// </summary>
        /// <returns>Always null</returns>
        public byte[] SerializeMsalV2()
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
            return null;
        }

        /// <summary>
        /// Used to deserialze the MSAL v2 state
        /// </summary>
        /// <param name="msalV2State">MSAL serialized V2 blob</param>
        public void DeserializeMsalV2(byte[] msalV2State)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Returns a serialized token cache blob.
        /// </summary>
        /// <returns>Always null</returns>
        public byte[] SerializeAdalV3()
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
            return null;
        }

        /// <summary>
        /// Used to deserialze the ADALv3 state
        /// </summary>
        /// <param name="adalV3State">ADAL serialized V3 blob</param>
        public void DeserializeAdalV3(byte[] adalV3State)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Obtains the token cache total state.
        /// </summary>
        /// <returns>Always null</returns>
        public byte[] Serialize()
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
            return null;
        }

        /// <summary>
        /// Imports the token cache serialized state.
        /// </summary>
        /// <param name="msalV2State">The serialized state of the token cache using <see cref="Serialize()"/>.</param>
        public void Deserialize(byte[] msalV2State)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// This serializes ADAL and MSAL together into a CacheData object.
        /// </summary>
        /// <returns>Always null</returns>
        public CacheData SerializeUnifiedAndAdalCache()
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
            return null;
        }

        /// <summary>
        /// This deserializes ADAL and MSAL together from a CacheData object.
        /// </summary>
        public void DeserializeUnifiedAndAdalCache(CacheData cacheData)
        {
            MqEventLog.LogWarning("Error on ADALTOKENCACHE", MqEventLog.EventLogLevel.Debug);
        }
        #endregion



    }


    /// <summary>
    /// The start of the ApplicationDB ADAL Cache.  Include other DB entities as needed.
    /// </summary>
    public static class ApplicationDbContext
    {
        /// <summary>
        /// Process-wide and null until an ADALTokenCache constructor assigns it.
        /// </summary>
        public static List<UserTokenCache> UserTokenCacheList { get; set; }
    }
    public class UserTokenCache
    {
        /// <summary>
        /// Data-annotation key. A new entry keeps the default 0 until something assigns it.
        /// </summary>
        [Key]
        public int UserTokenCacheId { get; set; }
        public string webUserUniqueId { get; set; }
        public byte[] cacheBits { get; set; }
        public DateTime LastWrite { get; set; }

    }
}
