/*
 * Maps a Google user location into a LocationBase: country from the organization account, then
 * area, building, floor, floor section and desk code.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;

namespace RecordImporter
{
    class GoogleLocation
    {
        public static LocationBase ConvertTo(UserLocation glocation, OrganizationAccount Organization)
        {
            LocationBase loc = new LocationBase();
            loc.Country = Organization.ResolveCountry();
            loc.City = glocation.Area;
            // An area of "desk", in any letter case, leaves City empty.
            if (loc.City != null && loc.City.ToLower() == "desk")
            {
                loc.City = "";
            }
            loc.Building_School = glocation.BuildingId;
            loc.Floor = glocation.FloorName;
            loc.Room = glocation.FloorSection;
            loc.RoomSubLocation = glocation.DeskCode;

            return loc;
        }
    }
}
