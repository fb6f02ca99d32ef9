/*
 * Holds the numeric planning ratios for one program, such as parking stalls per area, efficiencies
 * and cost.
 */
namespace Elreto.Core
{
    /// <summary>
    /// Every property defaults to 0. ElretoSerializer.MapDefinition copies each field by name, so a
    /// new property must also be added there or it will not be saved.
    /// </summary>
    public class BuildingMetrics
    {
        public double ResidentialEfficiency { get; set; }
        public double ResidentialSFPerUnit { get; set; }
        public double ResidentialParkingPerUnit { get; set; }
        public double CommercialSFPerStall { get; set; }
        public double RetailSFPerStall { get; set; }
        public double OfficeSFPerStall { get; set; }
        public double HotelEfficiency { get; set; }
        public double HotelSFPerRoom { get; set; }
        public double HotelSFPerStall { get; set; }
        public double ParkingEfficiency { get; set; }
        public double ParkingSFPerStall { get; set; }
        public double CostPerSF { get; set; }
        public double NSFPercent { get; set; }
    }
}
