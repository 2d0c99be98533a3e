namespace CustomerLibrary.Domain.Entity
{
    /// <summary>
    /// A vehicle number registered to a party (table VEHICLENO).
    /// </summary>
    public class Vehicles
    {
        public string ACID { get; set; }
        public string VEHICLE_NO { get; set; }
    }
}
