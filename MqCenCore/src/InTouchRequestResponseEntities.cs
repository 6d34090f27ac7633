using System;
using System.Collections.Generic;

namespace MqCenCore.InTouchRequestResponseEntities
{
    /// <summary>
    /// A charge with a balance owing, as the InTouch fines API gives it.
    /// </summary>
    public class FineResponse
    {
        public int fineId { get; set; }
        public int userId { get; set; }
        public int fineTypeId { get; set; }
        public string description { get; set; }
        public decimal amount { get; set; }
        public decimal balance { get; set; }
        public DateTime date { get; set; }
    }

    /// <summary>
    /// A kind of charge (a choice of the charges' Charge_Type field).
    /// </summary>
    public class FineTypeResponse
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// A location (a choice of the users' Location field).
    /// </summary>
    public class LocationResponse
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class ChargeUpdatesRequest
    {
        public List<ChargeUpdateRequest> chargeUpdates { get; set; } = new List<ChargeUpdateRequest>();
    }

    /// <summary>
    /// A payment made in InTouch on a charge.
    /// </summary>
    public class ChargeUpdateRequest
    {
        public int fineId { get; set; }
        public decimal amountPaid { get; set; }
        public DateTime paymentDate { get; set; }
        public string reference { get; set; }
    }
}
