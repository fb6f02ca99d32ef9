/*
 * Saves design data as JSON in one document string under a fixed key and reads it back.
 * Definitions and sites are first mapped to DTOs, so live Rhino geometry is not written. Each save
 * replaces the previous value.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Rhino;

namespace Elreto.Core
{
    public static class ElretoSerializer
    {
        private const string DocStringKey = "Elreto.SaveData";

        /// <summary>
        /// definitions and sites must not be null, because Select throws on a null source. A null
        /// designOption is saved with an empty name.
        /// </summary>
        public static void SaveToDoc(RhinoDoc doc, DesignOption designOption,
            List<SiteData> sites, List<ProgramDefinition> definitions)
        {
            var data = new ElretoSaveData
            {
                DesignOptionName = designOption?.Name ?? string.Empty,
                ProgramDefinitions = definitions.Select(MapDefinition).ToList(),
                Sites = sites.Select(MapSite).ToList()
            };
            doc.Strings.SetString(DocStringKey, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// Returns null when nothing is stored or when the JSON cannot be read. A corrupt value
        /// therefore looks the same as no saved data.
        /// </summary>
        public static ElretoSaveData LoadFromDoc(RhinoDoc doc)
        {
            string json = doc.Strings.GetValue(DocStringKey);
            if (string.IsNullOrEmpty(json)) return null;
            // Any exception during deserialization is swallowed and null is returned.
            try { return JsonConvert.DeserializeObject<ElretoSaveData>(json); }
            catch { return null; }
        }

        /// <summary>
        /// Missing metrics are written as zeros.
        /// </summary>
        public static ProgramDefinitionDto MapDefinition(ProgramDefinition d)
        {
            // The metrics are copied into a new BuildingMetrics, so the DTO does not share the
            // definition's instance. BaseType is stored by its enum name, for example
            // "Residential". CustomMetrics is the same list object, not a copy, and becomes a new
            // empty list only when it is null.
            return new ProgramDefinitionDto
            {
                Id = d.Id, Name = d.Name, BaseType = d.BaseType.ToString(),
                IncludeInFAR = d.IncludeInFAR, IsCustom = d.IsCustom,
                Metrics = new BuildingMetrics { ResidentialEfficiency = d.Metrics?.ResidentialEfficiency ?? 0,
                    ResidentialSFPerUnit = d.Metrics?.ResidentialSFPerUnit ?? 0,
                    ResidentialParkingPerUnit = d.Metrics?.ResidentialParkingPerUnit ?? 0,
                    CommercialSFPerStall = d.Metrics?.CommercialSFPerStall ?? 0,
                    RetailSFPerStall = d.Metrics?.RetailSFPerStall ?? 0,
                    OfficeSFPerStall = d.Metrics?.OfficeSFPerStall ?? 0,
                    HotelEfficiency = d.Metrics?.HotelEfficiency ?? 0,
                    HotelSFPerRoom = d.Metrics?.HotelSFPerRoom ?? 0,
                    HotelSFPerStall = d.Metrics?.HotelSFPerStall ?? 0,
                    ParkingEfficiency = d.Metrics?.ParkingEfficiency ?? 0,
                    ParkingSFPerStall = d.Metrics?.ParkingSFPerStall ?? 0,
                    CostPerSF = d.Metrics?.CostPerSF ?? 0,
                    NSFPercent = d.Metrics?.NSFPercent ?? 0 },
                CustomMetrics = d.CustomMetrics ?? new List<CustomMetric>()
            };
        }

        public static SiteDataDto MapSite(SiteData s)
        {
            // Only the id, name, parcel curve id and area are written. ParcelCurve, DesignOption
            // and IsDeleted are not saved.
            return new SiteDataDto
            {
                Id = s.Id, Name = s.Name,
                ParcelCurveRhinoId = s.ParcelCurveRhinoId, SiteArea = s.SiteArea
            };
        }
    }
}
