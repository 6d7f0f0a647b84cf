/*
 * Checks the Utils worksheet helpers and the progress form: naming sheets and files, reading a
 * sheet into a DataTable, and writing one back with styling. It also covers splitting headers into
 * parameter names and cancelling long runs. Each sheet lives in a fresh workbook. A cancelled form
 * is made by clicking its button, so cancellation is tested without any timing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalbeNor.Forms;
using Microsoft.Office.Interop.Excel;
using Xunit;
using DataTable = System.Data.DataTable;

namespace GalbeNor.Tests
{
    public class SheetTests : ClosesBoxes
    {
        /// <summary>
        /// A new workbook's sheet holding the given rows from A1.
        /// </summary>
        private static Worksheet Sheet(object[,] rows)
        {
            var sheet = new Workbook().Worksheets.Add();
            // The range runs from A1 to the array's row and column counts, so the array's first
            // row becomes the header row.
            sheet.Range[sheet.Cells[1, 1], sheet.Cells[rows.GetLength(0), rows.GetLength(1)]].Value = rows;
            return sheet;
        }

        private static int Bar(ProgressForm form)
        {
            // Single throws unless the form holds exactly one ProgressBar, so a change in the
            // form's controls fails the test.
            return form.Controls.OfType<ProgressBar>().Single().Value;
        }

        /// <summary>
        /// A shown form whose Cancel button has been clicked.
        /// </summary>
        private static ProgressForm Cancelled()
        {
            var form = new ProgressForm();
            form.Show();
            // Single also demands exactly one Button. Clicking it is what requests cancellation,
            // as ProgressFormMovesTheBarAndCancels checks.
            form.Controls.OfType<System.Windows.Forms.Button>().Single().PerformClick();
            return form;
        }

        [Fact]
        public void SetCellValueWritesOneCell()
        {
            var sheet = new Workbook().Worksheets.Add();
            Utils.SetCellValue(sheet, 3, 2, 42);
            Assert.Equal(42, sheet.Cells[3, 2].Value2);
        }

        [Fact]
        public void GenerateRandomStringGivesLetters()
        {
            Assert.Matches("^[A-Za-z]{12}$", Utils.GenerateRandomString(12));
        }

        [Fact]
        public void MakeValidWorksheetNameGivesAValidUnusedName()
        {
            var workbook = new Workbook();
            workbook.Worksheets.Add().Name = "Walls- level 1";
            // The colon becomes a hyphen, and because "Walls- level 1" is taken, "_1" is added.
            Assert.Equal("Walls- level 1_1", Utils.MakeValidWorksheetName(workbook, "Walls: level 1"));
        }

        [Fact]
        public void MakeValidWorksheetNameRules()
        {
            var workbook = new Workbook();
            workbook.Worksheets.Add().Name = "Data";
            workbook.Worksheets.Add().Name = "Data_1";
            // Each of / \ ? * : [ ] becomes a hyphen.
            Assert.Equal("a-b-c-d-e-f-g-h", Utils.MakeValidWorksheetName(workbook, "a/b\\c?d*e:f[g]h"));
            // Apostrophes at both ends are removed.
            Assert.Equal("quoted", Utils.MakeValidWorksheetName(workbook, "'quoted'"));
            // "history" is not kept as given; the expected result is "Project_Data".
            Assert.Equal("Project_Data", Utils.MakeValidWorksheetName(workbook, "history"));
            // Names are cut to 25 characters, so 40 x's give 25.
            Assert.Equal(new string('x', 25), Utils.MakeValidWorksheetName(workbook, new string('x', 40)));
            // "Data" and "Data_1" are both taken, so the counter goes on to "Data_2".
            Assert.Equal("Data_2", Utils.MakeValidWorksheetName(workbook, "Data"));
        }

        [Fact]
        public void ConvertToValidFileNameReplacesForbiddenCharacters()
        {
            // The slash becomes an underscore here, unlike the hyphen used in sheet names.
            Assert.Equal("Plan_Level 1", Utils.ConvertToValidFileName("Plan/Level 1"));
        }

        [Fact]
        public void ConvertToValidFileNameCapsAndFallsBack()
        {
            // Names are cut to 240 characters, and a name of only spaces falls back to "project".
            Assert.Equal(new string('x', 240), Utils.ConvertToValidFileName(new string('x', 300)));
            Assert.Equal("project", Utils.ConvertToValidFileName("  "));
        }

        [Fact]
        public void WorksheetToDataTableReadsTheSheet()
        {
            var sheet = Sheet(new object[,] { { "Category : ElementId", "Width" }, { "1001", 0.2 }, { "1002", 0.3 } });
            using (var form = new ProgressForm())
            {
                var table = Utils.WorksheetToDataTable(sheet, form, 0, 100);

                // The header "Category : ElementId" is read back as "Category_RegularHandle :
                // ElementId", while plain headers stay as they are. The bar is expected to stop at
                // the end value given, 100.
                Assert.Equal(new[] { "Category_RegularHandle : ElementId", "Width" },
                    table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new object[] { "1002", 0.3 }, table.Rows[1].ItemArray);
                Assert.Equal(100, Bar(form));
            }
        }

        [Fact]
        public void WorksheetToDataTableTypesColumnsAndReadsBlocksToTheEnd()
        {
            // One header row and 1001 data rows, so the read must cover more than 1000 rows to
            // reach the end.
            var rows = new object[1002, 1];
            rows[0, 0] = "Width";
            for (int i = 1; i < 1002; i++)
            {
                rows[i, 0] = (double)i;
            }
            using (var form = new ProgressForm())
            {
                // The type map makes "Width" a double column, so cells come back as doubles and
                // not in the default column type.
                var table = Utils.WorksheetToDataTable(Sheet(rows), form, 10, 50,
                    new Dictionary<string, Type> { { "Width", typeof(double) } });

                Assert.Equal(typeof(double), table.Columns["Width"].DataType);
                Assert.Equal(1001, table.Rows.Count);
                // Table row 1000 is array row 1001, which holds 1001.0. The bar stops at the end
                // value 50, not at 100.
                Assert.Equal(1001.0, table.Rows[1000][0]);
                Assert.Equal(50, Bar(form));
            }
        }

        [Fact]
        public void WorksheetToDataTableStopsWhenCancelled()
        {
            var sheet = Sheet(new object[,] { { "Width" }, { 1.0 }, { 2.0 } });
            using (var form = Cancelled())
            {
                // The form is already cancelled, so the read throws instead of returning a table.
                Assert.Throws<OperationCanceledException>(() => Utils.WorksheetToDataTable(sheet, form, 0, 100));
            }
        }

        [Fact]
        public void GetParameterMappingKeysColumnsByName()
        {
            var sheet = Sheet(new object[,] { { "Category : ElementId", "Width : Length", "Comments" } });
            // GetWorksheetColumns returns the header row with the same renaming that
            // WorksheetToDataTable applies.
            Assert.Equal(new[] { "Category_RegularHandle : ElementId", "Width : Length", "Comments" },
                Utils.GetWorksheetColumns(sheet));
            Assert.Equal(new[] { "Width" }, Utils.GetWorksheetColumns(Sheet(new object[,] { { "Width" } })));

            var mapping = new Dictionary<string, string>();
            var parameters = new List<string>();
            Utils.GetParameterMapping(sheet, new HashSet<string> { "Length" }, mapping, parameters);

            // "Width : Length" is listed as "Width" because "Length" is in the set. Headers whose
            // part after " : " is not in the set, or that have no such part, stay whole. The
            // mapping leads from each parameter name back to its full header.
            Assert.Equal(new[] { "Category_RegularHandle : ElementId", "Width", "Comments" }, parameters);
            Assert.Equal("Width : Length", mapping["Width"]);
            Assert.Equal("Category_RegularHandle : ElementId", mapping["Category_RegularHandle : ElementId"]);
        }

        [Fact]
        public void GetParameterMappingKeepsTheFirstHeaderAndSkipsAnEmptyKey()
        {
            // " : Text" has nothing before the colon and is skipped. The later "Width" would
            // repeat a key, so the first header, "Width : Length", is kept.
            var sheet = Sheet(new object[,] { { " : Text", "Width : Length", "Width" } });
            var mapping = new Dictionary<string, string>();
            var parameters = new List<string>();
            Utils.GetParameterMapping(sheet, new HashSet<string> { "Length" }, mapping, parameters);

            Assert.Equal(new[] { "Width" }, parameters);
            Assert.Equal("Width : Length", mapping["Width"]);
        }

        [Fact]
        public void GetWorksheetColumnsOfNoSheetWarnsAndIsEmpty()
        {
            // A null sheet gives an empty list and one message box captioned "Error".
            Assert.Empty(Utils.GetWorksheetColumns(null));
            Assert.Equal(new[] { "Error" }, Captions);
        }

        [Fact]
        public void WriteDataTableToSheetWritesAStyledFilteredSheet()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Width", typeof(double));
            table.Rows.Add("Wall", 0.2);
            var sheet = new Workbook().Worksheets.Add();
            using (var form = new ProgressForm())
            {
                Utils.WriteDataTableToSheet(table, sheet, form, 0, 100);
                Assert.Equal(100, Bar(form));
            }

            // Value2 yields the header and then the row, read row by row.
            Assert.Equal(new object[] { "Name", "Width", "Wall", 0.2 }, ((object[,])sheet.UsedRange.Value2).Cast<object>());
            var header = sheet.Rows[1, Type.Missing];
            Assert.Equal(true, header.Font.Bold);
            Assert.Equal(ColorTranslator.ToOle(Color.White), header.Font.Color);
            // The expected styling: header row bold white on blue, first column grey, and the
            // whole sheet in Calibri. Panes are frozen below the header with the active cell on
            // row 2, and the filter covers the header row.
            Assert.Equal(Color.FromArgb(68, 114, 196), header.Interior.Color);
            Assert.Equal(Color.FromArgb(165, 165, 165), sheet.Columns[1, Type.Missing].Interior.Color);
            Assert.Equal("Calibri", sheet.Cells.Font.Name);
            Assert.True(sheet.Application.ActiveWindow.FreezePanes);
            Assert.Equal(2, sheet.Application.ActiveCell.Row);
            Assert.Equal(new object[] { "Name", "Width" }, ((object[,])sheet.AutoFilter.Range.Value2).Cast<object>());

            // Writing with a form that is already cancelled throws OperationCanceledException.
            using (var form = Cancelled())
            {
                Assert.Throws<OperationCanceledException>(() => Utils.WriteDataTableToSheet(table, sheet, form, 0, 100));
            }
        }

        [Fact]
        public void WriteDataTableToSheetMovesReadOnlyParametersLast()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("ReadOnly Parameters");
            table.Columns.Add("Width");
            table.Rows.Add("Wall", "Area=4", "0.2");
            var sheet = new Workbook().Worksheets.Add();
            using (var form = new ProgressForm())
            {
                Utils.WriteDataTableToSheet(table, sheet, form, 0, 100);
            }

            // "ReadOnly Parameters" moves after the other columns, in the header and the row
            // alike, while the rest keep their order.
            Assert.Equal(new object[] { "Name", "Width", "ReadOnly Parameters", "Wall", "0.2", "Area=4" },
                ((object[,])sheet.UsedRange.Value2).Cast<object>());
        }

        [Fact]
        public void RemoveAutoFilterRemovesTheFilter()
        {
            var sheet = Sheet(new object[,] { { "Name" } });
            // A filter is turned on first so the test can see RemoveAutoFilter clear it.
            sheet.Range["A1"].AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);
            Utils.RemoveAutoFilter(sheet);
            Assert.Null(sheet.AutoFilter);
        }

        [Fact]
        public void IsFileReadableOnlyForAnExistingFile()
        {
            var path = Path.GetTempFileName();
            Assert.True(Utils.IsFileReadable(path));
            File.Delete(path);
            Assert.False(Utils.IsFileReadable(path));
            // A directory path gives false, just as a deleted file does.
            Assert.False(Utils.IsFileReadable(Path.GetTempPath()));
        }

        [Fact]
        public void ProgressFormMovesTheBarAndCancels()
        {
            using (var form = new ProgressForm())
            {
                // UpdateProgress sets the bar's value directly, and a form that has not been
                // cancelled gives a token with no cancellation requested.
                form.UpdateProgress(40);
                Assert.Equal(40, Bar(form));
                Assert.False(form.GetCancellationToken().IsCancellationRequested);
            }
            using (var form = Cancelled())
            {
                Assert.True(form.GetCancellationToken().IsCancellationRequested);
            }
        }
    }
}
