/*
 * Builds a two-row table, writes it to a new sheet and reads it back under one progress form. It
 * then derives the parameter mapping and project type from that sheet's headers, and saves and
 * reloads paths and an update-check time. The sheet name and mapping made by one step are inputs
 * of the next, so the steps run in this order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GalbeNor;
using GalbeNor.Forms;
using Microsoft.Office.Interop.Excel;
using DataTable = System.Data.DataTable;

namespace Example
{
    /// <summary>
    /// Does an add-in's part on the Excel stand-in: writes a table to a new sheet, reads it back,
    /// detects its project type and keeps paths in the registry.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var workbook = new Workbook();
            var sheet = workbook.Worksheets.Add();
            // The sheet tests show what MakeValidWorksheetName does here: the colon becomes a
            // hyphen, and a suffix is added when the name is taken.
            sheet.Name = Utils.MakeValidWorksheetName(workbook, "Walls: level 1");

            var table = new DataTable();
            table.Columns.Add("Category : ElementId");
            table.Columns.Add("Category");
            table.Columns.Add("Type Name");
            table.Columns.Add("Width : Length");
            table.Rows.Add("1001", "Walls", "Generic 200", 0.2);
            table.Rows.Add("1002", "Walls", "Generic 300", 0.3);

            // The write fills the bar from 0 to 50 and the read from 50 to 100, so one form shows
            // both steps as a single run.
            using (var progressForm = new ProgressForm())
            {
                progressForm.Show();
                Utils.WriteDataTableToSheet(table, sheet, progressForm, 0, 50);
                var readBack = Utils.WorksheetToDataTable(sheet, progressForm, 50, 100);
                Console.WriteLine($"Sheet '{sheet.Name}' read back:");
                Console.WriteLine(string.Join(" | ", readBack.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in readBack.Rows)
                {
                    Console.WriteLine(string.Join(" | ", row.ItemArray));
                }
            }

            var parameterMapping = new Dictionary<string, string>();
            var parameters = new List<string>();
            // With "Length" in the set, the "Width : Length" header is keyed by "Width", while
            // other headers keep their whole text.
            Utils.GetParameterMapping(sheet, new HashSet<string> { "Length" }, parameterMapping, parameters);
            Console.WriteLine("Parameters: " + string.Join(", ", parameters));

            var projects = new DataTable();
            projects.Columns.Add("Worksheet");
            projects.Columns.Add("Type");
            // projects has no row for this sheet, so the type is decided from the mapped column
            // names alone.
            Utils.TryDetectProjectType(sheet.Name, projects, parameterMapping,
                out ProjectType projectType, out string categoryColumn, out string typeColumn);
            Console.WriteLine($"Project type: {projectType}, category column: {categoryColumn}, type column: {typeColumn}");

            var registry = new RegistryManager();
            registry.SavePaths("/opt/converter/convert", "/opt/viewer/view");
            registry.SaveLastUpdateCheck(DateTime.Now);
            // A fresh manager is made so the values printed below come from the registry, not from
            // the first instance.
            registry = new RegistryManager();
            Console.WriteLine($"Converter path: {registry.GetConverterPath()}");
            Console.WriteLine($"Executable path: {registry.GetExecutablePath()}");
            Console.WriteLine($"Last update check: {registry.LoadLastUpdateCheck():o}");
        }
    }
}
