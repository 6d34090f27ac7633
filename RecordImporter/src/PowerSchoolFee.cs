/*
 * Holds a fee's ID and its school and student numbers; CreateInPS returns success.
 */
using MqCenCore;
using CyneZo;

namespace RecordImporter
{
    class PowerSchoolFee
    {
        public int ID;
        public int SchoolID, StudentID;
        public int CreateInPS()
        {
            return (int)MqApi.MqLiveReturn.SUCCESS;

        }
    }
}
