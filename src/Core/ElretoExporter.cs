/*
 * Builds two exports of one design option, an Excel workbook and a hand-written JSON file, and
 * also declares the plain data classes used to save options, definitions, sites and layer
 * assignments. Each export opens a save dialog and stops with nothing written if it is not
 * confirmed. Otherwise it adds the file extension when it is missing, writes the file and reports
 * the path on the Rhino command line. The Excel export creates one workbook, has four private
 * writers each add one worksheet in a fixed order, and saves it once. The JSON export gathers
 * every mass of every program and writes each as an object, placing all commas and brackets
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Rhino;
using Eto.Forms;
using static System.FormattableString;

namespace Elreto.Core
{
    /// <summary>
    /// Exports Elreto data to Excel and JSON formats.
    /// </summary>
    public static class ElretoExporter
    {
        /// <summary>
        /// Export design option data to an Excel workbook.
        /// </summary>
        public static void ExportExcel(DesignOption designOption, List<SiteData> sites)
        {
            // The suggested file name is built from the design option name and carries no
            // extension, so the check below may have to add one.
            var dialog = new SaveFileDialog
            {
                Title = "Export to Excel",
                Filters = { new FileFilter("Excel Workbook", ".xlsx") },
                FileName = $"Elreto_{designOption.Name}"
            };

            // Any result other than Ok, such as a cancelled dialog, returns before a workbook is
            // created or a file is touched.
            if (dialog.ShowDialog(null) != DialogResult.Ok) return;

            var filePath = dialog.FileName;
            // Adds the extension only when the chosen name lacks it, so "Tower" becomes
            // "Tower.xlsx" while "Tower.xlsx" is kept as is.
            if (!filePath.EndsWith(".xlsx")) filePath += ".xlsx";

            // Sheets appear in the workbook in the order the writers below add them, and the using
            // block disposes the workbook once it has been saved.
            using (var workbook = new XLWorkbook())
            {
                // Sheet 1: Summary
                WriteSheet1_Summary(workbook, designOption);

                // Sheet 2: Site Data
                WriteSheet2_SiteData(workbook, designOption, sites);

                // Sheet 3: Program Definitions
                WriteSheet3_ProgramDefinitions(workbook, designOption);

                // Sheet 4: Building Metrics
                WriteSheet4_BuildingMetrics(workbook, designOption);

                // The file is written only here, after all four sheets are filled; if saving
                // throws, the message below is not printed.
                workbook.SaveAs(filePath);
            }
            RhinoApp.WriteLine($"Elreto: Exported to {filePath}");
        }

        /// <summary>
        /// Lays out a title in row 1, the option name in row 2 and headers in row 4, leaving row 3
        /// blank, then one row per program from row 5 with the total directly below; three programs
        /// fill rows 5 to 7 and put the total in row 8.
        /// </summary>
        private static void WriteSheet1_Summary(XLWorkbook wb, DesignOption designOption)
        {
            var ws = wb.Worksheets.Add("Summary");

            ws.Cell(1, 1).Value = "ELRETO SUMMARY";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            ws.Cell(2, 1).Value = "Design Option";
            ws.Cell(2, 2).Value = designOption.Name;

            ws.Cell(4, 1).Value = "Total Areas";
            ws.Cell(4, 1).Style.Font.Bold = true;
            ws.Cell(4, 2).Value = "GFA (SF)";
            ws.Cell(4, 2).Style.Font.Bold = true;

            int row = 5;
            foreach (var program in designOption.Programs)
            {
                // Upper-cases only the first character and leaves an empty name as it is, which
                // avoids indexing into an empty string; the same rule is repeated on the other
                // sheets.
                var displayName = program.Name.Length > 0 ? char.ToUpper(program.Name[0]) + program.Name.Substring(1) : program.Name;
                ws.Cell(row, 1).Value = displayName;
                ws.Cell(row, 2).Value = program.TotalGFA;
                ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";
                row++;
            }

            ws.Cell(row, 1).Value = "Total GFA";
            ws.Cell(row, 1).Style.Font.Bold = true;
            // The total is read from designOption.TotalGFA rather than summed from the rows
            // written above.
            ws.Cell(row, 2).Value = designOption.TotalGFA;
            ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 2).Style.Font.Bold = true;

            // Column widths are fitted only after every value is in place, so they account for the
            // longest entry.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Writes four fixed columns per site followed by one GFA column per program, in program
        /// order, starting at column 5.
        /// </summary>
        private static void WriteSheet2_SiteData(XLWorkbook wb, DesignOption designOption, List<SiteData> sites)
        {
            var ws = wb.Worksheets.Add("Site Data");

            ws.Cell(1, 1).Value = "Site Name";
            ws.Cell(1, 2).Value = "Area (Acres)";
            ws.Cell(1, 3).Value = "Area (SF)";
            ws.Cell(1, 4).Value = "FAR";

            var programs = designOption.Programs;
            for (int i = 0; i < programs.Count; i++)
            {
                var displayName = programs[i].Name.Length > 0 ? char.ToUpper(programs[i].Name[0]) + programs[i].Name.Substring(1) : programs[i].Name;
                // The heading for program i goes in column 5 + i, the same column the per-site
                // loop below writes that program's GFA into.
                ws.Cell(1, 5 + i).Value = $"{displayName} GFA";
            }

            ws.Row(1).Style.Font.Bold = true;

            int row = 2;
            foreach (var site in sites)
            {
                // Deleted sites are skipped without leaving a gap, because row advances only for
                // sites that are written.
                if (site.IsDeleted) continue;

                // Converts square feet to acres at 43,560 SF per acre, so 87,120 SF gives 2.00
                // acres.
                double acres = site.SiteArea / 43560.0;
                // FAR uses the programs of the site's own design option, not necessarily the
                // exported one, and a site with no option shows 0.
                double far = site.DesignOption != null ? site.FAR(site.DesignOption.Programs) : 0;

                ws.Cell(row, 1).Value = site.Name;
                ws.Cell(row, 2).Value = Math.Round(acres, 2);
                ws.Cell(row, 3).Value = site.SiteArea;
                ws.Cell(row, 3).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 4).Value = Math.Round(far, 2);

                for (int i = 0; i < programs.Count; i++)
                {
                    // A site's GFA for a program is the plain sum of FloorPlateArea over that
                    // program's masses carrying this site's Id, with no efficiency applied; a
                    // program with no mass on the site shows 0.
                    var programMasses = programs[i].Masses.Values.Where(m => m.SiteId == site.Id);
                    double gfa = programMasses.Sum(m => m.FloorPlateArea);
                    ws.Cell(row, 5 + i).Value = gfa;
                    ws.Cell(row, 5 + i).Style.NumberFormat.Format = "#,##0";
                }

                row++;
            }

            ws.Columns().AdjustToContents();
        }

        private static void WriteSheet3_ProgramDefinitions(XLWorkbook wb, DesignOption designOption)
        {
            var ws = wb.Worksheets.Add("Program Definitions");

            ws.Cell(1, 1).Value = "Name";
            ws.Cell(1, 2).Value = "Base Type";
            ws.Cell(1, 3).Value = "Include in FAR";
            ws.Cell(1, 4).Value = "Efficiency (%)";
            ws.Cell(1, 5).Value = "SF / Unit";
            ws.Cell(1, 6).Value = "Parking / Unit";
            ws.Cell(1, 7).Value = "SF / Parking Stall";
            ws.Cell(1, 8).Value = "SF / Room";
            ws.Cell(1, 9).Value = "Custom Metrics";
            ws.Row(1).Style.Font.Bold = true;

            // Get unique program definitions
            var definitions = designOption.Programs
                .Where(p => p.Definition != null)
                .Select(p => p.Definition)
                .Distinct()
                .ToList();

            // Distinct above relies on the definition type's equality, so programs that share one
            // definition produce a single row.
            int row = 2;
            foreach (var def in definitions)
            {
                ws.Cell(row, 1).Value = def.Name;
                ws.Cell(row, 2).Value = def.BaseType.ToString();
                ws.Cell(row, 3).Value = def.IncludeInFAR ? "Yes" : "No";

                var m = def.Metrics;
                // Only the columns that apply to the base type are filled and the rest stay blank;
                // efficiencies are stored as fractions and shown as percents, so 0.85 becomes 85,
                // and a type without a case here fills no metric cells.
                switch (def.BaseType)
                {
                    case ProgramType.Residential:
                        ws.Cell(row, 4).Value = m.ResidentialEfficiency * 100;
                        ws.Cell(row, 5).Value = m.ResidentialSFPerUnit;
                        ws.Cell(row, 6).Value = m.ResidentialParkingPerUnit;
                        break;
                    case ProgramType.Hotel:
                        ws.Cell(row, 4).Value = m.HotelEfficiency * 100;
                        ws.Cell(row, 7).Value = m.HotelSFPerStall;
                        ws.Cell(row, 8).Value = m.HotelSFPerRoom;
                        break;
                    case ProgramType.Commercial:
                        ws.Cell(row, 7).Value = m.CommercialSFPerStall;
                        break;
                    case ProgramType.Office:
                        ws.Cell(row, 7).Value = m.OfficeSFPerStall;
                        break;
                    case ProgramType.Retail:
                        ws.Cell(row, 7).Value = m.RetailSFPerStall;
                        break;
                    case ProgramType.Parking:
                        ws.Cell(row, 4).Value = m.ParkingEfficiency * 100;
                        ws.Cell(row, 7).Value = m.ParkingSFPerStall;
                        break;
                }

                // With a null list the null-conditional comparison is false, so both a null and an
                // empty list leave column 9 blank.
                if (def.CustomMetrics?.Count > 0)
                {
                    // Each entry reads as the name plus its divisor rounded to a whole number, for
                    // example a divisor of 25 gives "(/25)".
                    var customStr = string.Join(", ", def.CustomMetrics.Select(cm => $"{cm.Name} (/{cm.Divisor:F0})"));
                    ws.Cell(row, 9).Value = customStr;
                }

                row++;
            }

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Headers take columns 1 to 5, and one extra column per distinct custom metric name
        /// follows from column 6.
        /// </summary>
        private static void WriteSheet4_BuildingMetrics(XLWorkbook wb, DesignOption designOption)
        {
            var ws = wb.Worksheets.Add("Building Metrics");

            ws.Cell(1, 1).Value = "Program";
            ws.Cell(1, 2).Value = "GFA (SF)";
            ws.Cell(1, 3).Value = "Units";
            ws.Cell(1, 4).Value = "Rooms";
            ws.Cell(1, 5).Value = "Parking Stalls";
            ws.Row(1).Style.Font.Bold = true;

            // Custom metric columns
            int customColStart = 6;
            // Names are collected across all programs and deduplicated, so two programs defining
            // the same metric name share one column.
            var customMetricNames = designOption.Programs
                .Where(p => p.Definition?.CustomMetrics != null)
                .SelectMany(p => p.Definition.CustomMetrics)
                .Select(cm => cm.Name)
                .Distinct()
                .ToList();

            foreach (var name in customMetricNames)
            {
                ws.Cell(1, customColStart).Value = name;
                ws.Cell(1, customColStart).Style.Font.Bold = true;
                customColStart++;
            }

            int row = 2;
            double totalParking = 0;
            foreach (var program in designOption.Programs)
            {
                // Programs of type Unassigned are left out of this sheet and out of the parking total,
                // though the Summary sheet still lists them.
                if (program.Type == ProgramType.Unassigned) continue;

                // Units, rooms and parking for the row come from ElretoEngine, and the unrounded
                // parking value is added to the running total.
                var outputs = ElretoEngine.CalculateOutputs(program);
                totalParking += outputs.Parking;

                var displayName = program.Name.Length > 0 ? char.ToUpper(program.Name[0]) + program.Name.Substring(1) : program.Name;
                ws.Cell(row, 1).Value = displayName;
                ws.Cell(row, 2).Value = program.TotalGFA;
                ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";

                // Zero units or rooms leave their cells blank, while parking is written even when
                // it is zero.
                if (outputs.Units > 0)
                    ws.Cell(row, 3).Value = outputs.Units;
                if (outputs.Rooms > 0)
                    ws.Cell(row, 4).Value = outputs.Rooms;
                // The cast truncates, and the total row truncates the unrounded sum, so the two
                // can differ: 12.7 and 3.6 show as 12 and 3, yet the total 16.3 shows as 16.
                ws.Cell(row, 5).Value = (int)outputs.Parking;

                // Custom metrics per program
                if (program.Definition?.CustomMetrics != null)
                {
                    foreach (var cm in program.Definition.CustomMetrics)
                    {
                        // The column is found by the metric's position in the name list plus 6, so
                        // the first collected name lands in column 6; that list was built from
                        // these same definitions, which keeps the index from being -1.
                        var colIdx = customMetricNames.IndexOf(cm.Name) + 6;
                        // A divisor of zero or less yields 0 and avoids dividing by zero;
                        // otherwise a TotalGFA of 50,000 with divisor 250 gives 200.
                        var value = cm.Divisor > 0 ? program.TotalGFA / cm.Divisor : 0;
                        ws.Cell(row, colIdx).Value = (int)value;
                    }
                }

                row++;
            }

            // The total row goes directly below the last program row written, since skipped
            // programs take no row.
            ws.Cell(row, 1).Value = "Total Parking Stalls";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 5).Value = (int)totalParking;
            ws.Cell(row, 5).Style.Font.Bold = true;

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Export building masses to JSON.
        /// </summary>
        public static void ExportJson(DesignOption designOption, List<SiteData> sites)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export to JSON",
                Filters = { new FileFilter("JSON File", ".json") },
                FileName = $"Elreto_{designOption.Name}"
            };

            if (dialog.ShowDialog(null) != DialogResult.Ok) return;

            var filePath = dialog.FileName;
            if (!filePath.EndsWith(".json")) filePath += ".json";

            // The JSON is assembled as text, so the code itself must place every comma and bracket
            // to keep the file parseable.
            var sb = new StringBuilder();
            sb.AppendLine("{");
            // Names are written as escaped JSON strings, and numbers in the invariant culture, so
            // the file parses whatever the names hold and whatever the machine's culture.
            sb.AppendLine($"  \"designOption\": {JsonConvert.ToString(designOption.Name)},");
            // The date is local time to the minute, with no time zone offset.
            sb.AppendLine($"  \"exportDate\": \"{DateTime.Now:yyyy-MM-dd HH:mm}\",");
            sb.AppendLine("  \"masses\": [");

            // Masses are first flattened into one list so that the loop index can tell the final
            // entry, which must not be followed by a comma.
            var massEntries = new List<(BuildingMass mass, ProgramLayer program)>();
            foreach (var program in designOption.Programs)
            {
                foreach (var mass in program.Masses.Values)
                {
                    massEntries.Add((mass, program));
                }
            }

            for (int i = 0; i < massEntries.Count; i++)
            {
                var (mass, program) = massEntries[i];
                // Only non-deleted sites are searched, so a mass whose site is missing or deleted
                // is labelled "Unassigned".
                var siteName = sites.FirstOrDefault(s => !s.IsDeleted && s.Id == mass.SiteId)?.Name ?? "Unassigned";

                // Calculate GFA with metrics
                double gfa = mass.FloorPlateArea;
                // For Residential, Hotel and Parking programs GFA is floor plate area times that
                // type's efficiency, so 10,000 times 0.85 gives 8,500; other types, or a mass
                // without metrics, keep the plain floor plate area.
                if (mass.Metrics != null)
                {
                    gfa = program.Type switch
                    {
                        ProgramType.Residential => mass.FloorPlateArea * mass.Metrics.ResidentialEfficiency,
                        ProgramType.Hotel => mass.FloorPlateArea * mass.Metrics.HotelEfficiency,
                        ProgramType.Parking => mass.FloorPlateArea * mass.Metrics.ParkingEfficiency,
                        _ => mass.FloorPlateArea
                    };
                }

                // Custom metrics
                var customMetrics = new List<string>();
                if (program.Definition?.CustomMetrics != null)
                {
                    foreach (var cm in program.Definition.CustomMetrics)
                    {
                        // Custom metrics here divide the mass's floor plate area rather than the
                        // GFA above, so 10,000 with divisor 25 gives 400.0; a divisor of zero or
                        // less gives 0.
                        var value = cm.Divisor > 0 ? mass.FloorPlateArea / cm.Divisor : 0;
                        // The doubled braces produce literal braces, turning each metric into a
                        // small JSON object.
                        customMetrics.Add(Invariant($"        {{ \"name\": {JsonConvert.ToString(cm.Name)}, \"value\": {value:F1} }}"));
                    }
                }

                sb.AppendLine("    {");
                // The id and programType values are inserted without escaping, while names go
                // through JsonConvert.ToString.
                sb.AppendLine($"      \"id\": \"{mass.Id}\",");
                sb.AppendLine($"      \"programName\": {JsonConvert.ToString(program.Name)},");
                sb.AppendLine($"      \"programType\": \"{program.Type}\",");
                sb.AppendLine($"      \"site\": {JsonConvert.ToString(siteName)},");
                // A program with no definition is written as included, and bool.ToString gives
                // "True" or "False", which is lowered to the JSON literals true and false.
                sb.AppendLine($"      \"includeInFAR\": {(program.Definition?.IncludeInFAR ?? true).ToString().ToLower()},");
                sb.AppendLine(Invariant($"      \"floorPlateArea\": {mass.FloorPlateArea:F0},"));
                sb.AppendLine(Invariant($"      \"gfa\": {gfa:F0},"));
                sb.AppendLine(Invariant($"      \"bottomElevation\": {mass.BottomElevation:F2},"));

                // The last property in each branch has no trailing comma, so the metrics object
                // stays valid, and its closing line supplies the comma before customMetrics.
                if (mass.Metrics != null)
                {
                    sb.AppendLine("      \"metrics\": {");
                    switch (program.Type)
                    {
                        case ProgramType.Residential:
                            sb.AppendLine(Invariant($"        \"efficiency\": {mass.Metrics.ResidentialEfficiency:F2},"));
                            sb.AppendLine(Invariant($"        \"sfPerUnit\": {mass.Metrics.ResidentialSFPerUnit:F0},"));
                            sb.AppendLine(Invariant($"        \"parkingPerUnit\": {mass.Metrics.ResidentialParkingPerUnit:F1}"));
                            break;
                        case ProgramType.Hotel:
                            sb.AppendLine(Invariant($"        \"efficiency\": {mass.Metrics.HotelEfficiency:F2},"));
                            sb.AppendLine(Invariant($"        \"sfPerRoom\": {mass.Metrics.HotelSFPerRoom:F0},"));
                            sb.AppendLine(Invariant($"        \"sfPerParkingStall\": {mass.Metrics.HotelSFPerStall:F0}"));
                            break;
                        case ProgramType.Commercial:
                            sb.AppendLine(Invariant($"        \"sfPerParkingStall\": {mass.Metrics.CommercialSFPerStall:F0}"));
                            break;
                        case ProgramType.Office:
                            sb.AppendLine(Invariant($"        \"sfPerParkingStall\": {mass.Metrics.OfficeSFPerStall:F0}"));
                            break;
                        case ProgramType.Retail:
                            sb.AppendLine(Invariant($"        \"sfPerParkingStall\": {mass.Metrics.RetailSFPerStall:F0}"));
                            break;
                        case ProgramType.Parking:
                            sb.AppendLine(Invariant($"        \"efficiency\": {mass.Metrics.ParkingEfficiency:F2},"));
                            sb.AppendLine(Invariant($"        \"sfPerStall\": {mass.Metrics.ParkingSFPerStall:F0}"));
                            break;
                        default:
                            // Types without a case, such as Unassigned, get a single placeholder
                            // property.
                            sb.AppendLine("        \"none\": true");
                            break;
                    }
                    sb.AppendLine("      },");
                }
                else
                {
                    sb.AppendLine("      \"metrics\": null,");
                }

                if (customMetrics.Count > 0)
                {
                    sb.AppendLine("      \"customMetrics\": [");
                    // The entries are joined with a comma so that none follows the last one.
                    sb.AppendLine(string.Join(",\n", customMetrics));
                    sb.AppendLine("      ]");
                }
                else
                {
                    sb.AppendLine("      \"customMetrics\": []");
                }

                sb.Append("    }");
                // A comma follows every mass object except the last, as required between array
                // elements.
                sb.AppendLine(i < massEntries.Count - 1 ? "," : "");
            }

            sb.AppendLine("  ]");
            sb.AppendLine("}");

            // File.WriteAllText writes UTF-8 without a byte order mark and replaces any existing
            // file.
            File.WriteAllText(filePath, sb.ToString());
            RhinoApp.WriteLine($"Elreto: Exported to {filePath}");
        }
    }

    // ================================================================
    // Serialization Data Contracts
    // ================================================================

    public class ElretoSaveData
    {
        /// <summary>
        /// Holds a single option's name, definitions, sites and assignments next to a list of
        /// options; ActiveOptionIndex defaults to -1, which indexes no entry in Options.
        /// </summary>
        public string DesignOptionName { get; set; }
        public List<ProgramDefinitionDto> ProgramDefinitions { get; set; } = new List<ProgramDefinitionDto>();
        public List<SiteDataDto> Sites { get; set; } = new List<SiteDataDto>();
        public List<ProgramAssignmentDto> ProgramAssignments { get; set; } = new List<ProgramAssignmentDto>();

        /// <summary>
        /// Multiple design options (scenarios).
        /// </summary>
        public List<OptionSaveData> Options { get; set; } = new List<OptionSaveData>();

        /// <summary>
        /// Index of the active option in Options list.
        /// </summary>
        public int ActiveOptionIndex { get; set; } = -1;
    }

    /// <summary>
    /// BaseType is kept as a string instead of the enum, and Id is the value that
    /// ProgramAssignmentDto.DefinitionId refers to.
    /// </summary>
    public class ProgramDefinitionDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string BaseType { get; set; }
        public bool IncludeInFAR { get; set; }
        public bool IsCustom { get; set; }
        public BuildingMetrics Metrics { get; set; }
        public List<CustomMetric> CustomMetrics { get; set; } = new List<CustomMetric>();
    }

    public class SiteDataDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid ParcelCurveRhinoId { get; set; }
        public double SiteArea { get; set; }
    }

    public class ProgramAssignmentDto
    {
        /// <summary>
        /// Links a layer, by its name, to a program definition by that definition's Id.
        /// </summary>
        public string LayerName { get; set; }
        public Guid DefinitionId { get; set; }
    }

    /// <summary>
    /// Serialized design option for multi-scenario support.
    /// </summary>
    public class OptionSaveData
    {
        public string Name { get; set; }
        public string OptionName { get; set; }
        public List<ProgramDefinitionDto> ProgramDefinitions { get; set; } = new List<ProgramDefinitionDto>();
        public List<ProgramAssignmentDto> ProgramAssignments { get; set; } = new List<ProgramAssignmentDto>();
    }
}
