/*
 * Builds a semicolon-separated list of mapped groups for a Google user, using the Admin Directory
 * API for the user's group memberships and the rule's mapping for the user's organizational unit.
 * GetVZGroups asks GetGoogleGroups for group names only when needed, then appends the OU-derived
 * groups. Exceptions are logged and swallowed, so callers get whatever was built so far.
 */
using System;
using System.Collections.Generic;
using MqUtilsNET;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;

namespace RecordImporter
{
    class GoogleUser
    {
        public string GetVZGroups(string userOU, string userGoogleID, ImportRule rule, DirectoryService directorySvc)
        {
            string vzGroups = "";

            try
            {
                // When either the OU or the ID is null or empty, the result is an empty string.
                if (!string.IsNullOrEmpty(userOU) && !string.IsNullOrEmpty(userGoogleID))
                {
                    // When every external group in the mapping is an OU, the Directory API call is
                    // skipped entirely.
                    if(!rule.MappedGroups.AllExternalGroupsAreOUs())
                    {
                        vzGroups = rule.MappedGroups.GetGroupsListFromExtGroups(GetGoogleGroups(userGoogleID, directorySvc));
                    }
                    // The separator goes in only when group-based mappings exist, so "A" and "B"
                    // give "A;B", and "" and "B" give "B".
                    if (vzGroups != "")
                    {
                        vzGroups +=";";
                    }
                    vzGroups +=  rule.MappedGroups.GetGroupsListFromOU(userOU);

                    MqEventLog.LogInformation($"User {userGoogleID} should be mapped to the VZ groups [{vzGroups}] ", MqEventLog.EventLogLevel.Debug);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return vzGroups;
        }

        public static List<string> GetGoogleGroups(string userGoogleID, DirectoryService directorySvc)
        {
            // This stays null if the request throws or returns no groups, and the null is passed
            // on to the caller.
            List<string> googleGroups = null;
            string groupsString = $"Groups of user: {userGoogleID} ";
            try
            {
                GroupsResource.ListRequest usersGroupsListReq = directorySvc.Groups.List();
                usersGroupsListReq.UserKey = userGoogleID;

                // this is the list of groups the user belongs to
                IList<Group> gpsList = usersGroupsListReq.Execute().GroupsValue;

                if (gpsList != null)
                {
                    googleGroups = new List<string>();
                    foreach (var googleGroup in gpsList)
                    {
                        googleGroups.Add(googleGroup.Name);
                        // Names are gathered one per line for the debug log entry written after
                        // the try block.
                        groupsString = $"{groupsString}\n{googleGroup.Name}";
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqEventLog.LogInformation(groupsString, MqEventLog.EventLogLevel.Debug);
            return googleGroups;
        }
    }
}
