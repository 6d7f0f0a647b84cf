/*
 * Moves tabular data between Excel interop worksheets and DataTables, cleans sheet and file names,
 * converts an Assimp scene into Helix SharpDX models, and decides whether a sheet is of the REVIT
 * or IFC project type. Reading takes header row 1 as column names, passes each through a rename
 * mapping whose default renames one Category header, and then reads rows from 2 down in blocks of
 * 1000 while reporting progress and honouring cancellation through a ProgressForm.
 * GetWorksheetColumns applies the same header rules, so GetParameterMapping's "name : type" keys
 * line up with the DataTable columns. Writing goes the other way in blocks and then formats the
 * sheet. Every explicitly held COM Range is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalbeNor
{
    using Assimp;
    using GalbeNor.Forms;
    using GalbeNor.Properties;

    using Microsoft.Office.Interop.Excel;
    using NLog;

    using SharpDX;
    using SharpDX.Mathematics.Interop;

    using DataTable = System.Data.DataTable;

    /// <summary>
    /// Holds only static helpers and the nested BoundingBox accumulator, so no state is kept
    /// between calls.
    /// </summary>
    public class Utils
    {

        #region XLS functions

        /// <summary>
        /// Writes one cell through the Cells indexer. The finally block releases the Range wrapper
        /// even when setting Value throws, so the COM reference does not wait for garbage
        /// collection.
        /// </summary>
        public static void SetCellValue(Worksheet sheet, int row, int column, object value)
        {
            Range c = null;
            try
            {
                c = sheet.Cells[row, column];
                c.Value = value;
            }
            finally
            {
                // ReleaseComObject throws on an object that is not a COM wrapper, so the
                // IsComObject check guards it.
                if (c != null && System.Runtime.InteropServices.Marshal.IsComObject(c))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(c);
                }
            }
        }

        /// <summary>
        /// Picks each character independently from the 52 ASCII letters. A length of 0 gives an
        /// empty string, and a negative length throws when the array is created.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            var random = new Random();
            var result = new char[length];
            var letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

            for (int i = 0; i < length; i++)
            {
                result[i] = letters[random.Next(letters.Length)];
            }

            return new string(result);
        }

        /// <summary>
        /// Turns any text into a sheet name that is usable and not already taken. A null name
        /// becomes 10 random letters. The text is then trimmed, each of / \ ? * : [ ] becomes '-',
        /// and one leading and one trailing apostrophe are removed. "History" in any case becomes
        /// Project_Data, the result is cut to 25 characters, and a blank result also becomes
        /// Project_Data. Finally _1, _2 and so on are added until the name is unique. Example:
        /// "'Site:A'" becomes "Site-A", or "Site-A_1" if a sheet named Site-A exists.
        /// </summary>
        public static string MakeValidWorksheetName(Workbook workbook, string name = null)
        {
            if (name == null)
                name = GenerateRandomString(10);

            name = name.Trim();

            // A regex character class matching / \ ? * : [ ]. The doubled backslashes are needed
            // because the pattern is escaped once for C# and once for the regex.
            var invalidChars = "[\\/\\\\\\?\\*\\:\\[\\]]";
            name = System.Text.RegularExpressions.Regex.Replace(name, invalidChars, "-");

            if (name.StartsWith("'"))
            {
                name = name.Substring(1);
            }
            if (name.EndsWith("'"))
            {
                name = name.Substring(0, name.Length - 1);
            }

            name = System.Text.RegularExpressions.Regex.Replace(name, invalidChars, "-");
            if (string.Equals(name, "History", StringComparison.OrdinalIgnoreCase))
                name = "Project_Data";

            // Cutting to 25 characters leaves six characters for an _N suffix within Excel's
            // 31-character limit on sheet names.
            if (name.Length > 25) name = name.Substring(0, 25);
            if (string.IsNullOrWhiteSpace(name)) name = "Project_Data";

            var originalName = name;
            var counter = 1;

            // Ensure the name is unique within the workbook
            while (workbook.Worksheets.Cast<Worksheet>().Any(sheet => sheet.Name == name))
            {
                // Each suffix is added to the untouched base name, so names run Data_1, Data_2,
                // never Data_1_2. Every try enumerates all worksheets again.
                name = $"{originalName}_{counter}";
                counter++;
            }

            return name;
        }
        /// <summary>
        /// Replaces each character that the platform forbids in file names with '_', cuts the
        /// result to 240 characters, and falls back to "project" when the result is blank. For
        /// example, "A/B:C" becomes "A_B_C" on Windows. A null argument makes Regex.Replace throw.
        /// </summary>
        public static string ConvertToValidFileName(string fileNameWithoutExtension)
        {
            char[] invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
            // Regex.Escape makes characters such as '\\' and '*' literal inside the bracketed
            // class.
            var invalidCharsRegex = @"[" + System.Text.RegularExpressions.Regex.Escape(new string(invalidFileNameChars)) + "]";
            fileNameWithoutExtension = System.Text.RegularExpressions.Regex.Replace(fileNameWithoutExtension, invalidCharsRegex, "_");

            if (fileNameWithoutExtension.Length > 240)
            {
                fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, 240); // Ensure max name length
            }

            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            {
                fileNameWithoutExtension = "project";
            }

            return fileNameWithoutExtension;
        }

        /// <summary>
        /// Builds one DataTable column per distinct header name, after renaming. A column's type
        /// comes from columnDefinitions, keyed by the renamed name; all other columns are object.
        /// It then adds one DataRow per sheet row from row 2 on, moving the progress value from
        /// startProgress toward endProgress. The row and column counts of UsedRange are applied
        /// from cell A1, so the data is expected to start at A1. Errors open a message box instead
        /// of throwing, and only cancellation escapes to the caller.
        /// </summary>
        public static DataTable WorksheetToDataTable(Worksheet workSheet, ProgressForm progressForm,
            int startProgress, int endProgress, Dictionary<string, Type> columnDefinitions = null
        , Dictionary<string, string> renameMapping = null)
        {
            // The default mapping is used only when the caller passes null. A caller's dictionary
            // replaces it completely and is not merged with it.
            if (renameMapping == null)
            {
                renameMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                renameMapping.Add("Category : ElementId", "Category_RegularHandle : ElementId");
            }
            
            var dataTable = new DataTable();
            Range usedRange = null;
            Range headerRow = null;

            try
            {
                usedRange = workSheet.UsedRange;

                // An empty sheet produces a message and a table with no columns.
                if (usedRange == null || usedRange.Cells.Count == 0)
                {
                    MessageBox.Show(
                        "The worksheet is empty or contains an invalid range.", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return dataTable;
                }

                int rows = usedRange.Rows.Count;
                int cols = usedRange.Columns.Count;

                // Rows 1 and 2 are read so that Value2 is an array even when there is one column.
                headerRow = workSheet.Range[workSheet.Cells[1, 1], workSheet.Cells[2, cols]];

                object[,] headerValues;
                try
                {
                    // Value2 of a multi-cell range is a 1-based object[,], so headerValues[1, col]
                    // is the header text of column col.
                    headerValues = (object[,])headerRow.Value2;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error reading headers: " + ex.Message, "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return dataTable;
                }

                // A later header that renames to a name already added gets no column of its own.
                // The row loop below still writes its cells into the existing column, so the
                // rightmost duplicate's value wins.
                var addedColumns = new HashSet<string>();

                for (int col = 1; col <= cols; col++)
                {
                    // An empty header cell becomes a placeholder numbered from 1; for example, an
                    // empty third header gives "Column 3".
                    string columnName = headerValues[1, col]?.ToString() ?? $"Column {col}";
                    string mappedColumnName = columnName;

                    if (renameMapping != null && renameMapping.ContainsKey(columnName))
                    {
                        mappedColumnName = renameMapping[columnName];
                    }

                    if (!addedColumns.Contains(mappedColumnName))
                    {
                        Type columnType = typeof(object);

                        if (columnDefinitions != null && columnDefinitions.TryGetValue(mappedColumnName, out Type definedType))
                        {
                            columnType = definedType;
                        }

                        dataTable.Columns.Add(mappedColumnName, columnType);
                        addedColumns.Add(mappedColumnName);
                    }
                }

                int processedRows = 0;
                // The header row is excluded from the count. If the sheet has only a header, rows
                // is 1, the block loop never starts, and the division by totalRows never runs.
                int totalRows = rows - 1;
                int rangeProgress = endProgress - startProgress;

                // Rows are read in blocks of 1000 to keep each COM call and its array bounded. An
                // error in one block shows a message and skips only that block, while a cancellation
                // leaves the method.
                for (int rowStart = 2; rowStart <= rows; rowStart += 1000)
                {
                    // With 2500 used rows, the blocks are rows 2–1001, 1002–2001 and 2002–2500.
                    int rowEnd = Math.Min(rowStart + 1000 - 1, rows);

                    Range currentRange = null;
                    try
                    {
                        currentRange = workSheet.Range[
                            workSheet.Cells[rowStart, 1], 
                            workSheet.Cells[rowEnd, cols]];

                        object[,] cellValues;
                        // Value2 returns a single value instead of an array when the block is one
                        // cell, that is, one row and one column.
                        object cellValue = currentRange.Value2;

                        if (cellValue is object[,])
                        {
                            cellValues = (object[,])cellValue;
                        }
                        else if (cellValue != null)
                        {
                            // Wraps the single value in an array with lower bounds of 1, so the
                            // indexing below works the same as for a real Value2 array.
                            int rowCount = rowEnd - rowStart + 1;
                            cellValues = (object[,])Array.CreateInstance(typeof(object), new[] { rowCount, cols }, new[] { 1, 1 });
                            for (int i = 1; i <= rowCount; i++)
                            {
                                cellValues[i, 1] = cellValue;
                            }
                        }
                        else
                        {
                            // An empty single-cell block adds no row. The continue still runs the
                            // finally block that releases currentRange.
                            continue;
                        }

                        // The row count comes from the returned array rather than from rowEnd -
                        // rowStart, so indexing follows what Excel actually returned.
                        int chunkRows = cellValues.GetLength(0);

                        for (int row = 1; row <= chunkRows; row++)
                        {
                            // Cancellation is checked before each row. The exception is excluded
                            // by the catch filter below, so it leaves the method after the outer
                            // finally releases the header and used range. The partly filled table
                            // is not returned.
                            progressForm.GetCancellationToken().ThrowIfCancellationRequested();

                            var dataRow = dataTable.NewRow();

                            for (int col = 1; col <= cols; col++)
                            {
                                // The column name is worked out again exactly as in the header
                                // loop, so each cell finds the same column the header created.
                                string columnName = headerValues[1, col]?.ToString() ?? $"Column {col}";
                                string mappedColumnName = columnName;

                                if (renameMapping != null && renameMapping.ContainsKey(columnName))
                                {
                                    mappedColumnName = renameMapping[columnName];
                                }

                                if (dataTable.Columns.Contains(mappedColumnName))
                                {
                                    int columnIndex = dataTable.Columns.IndexOf(mappedColumnName);
                                    try
                                    {
                                        // An empty cell is stored as DBNull. A value that a typed
                                        // column cannot store makes the indexer throw, and the
                                        // block's catch then skips the rest of that block.
                                        dataRow[columnIndex] = cellValues[row, col] ?? DBNull.Value;
                                    }
                                    catch (IndexOutOfRangeException)
                                    {
                                        // If the returned array is narrower than cols, the missing
                                        // cell becomes DBNull.
                                        dataRow[columnIndex] = DBNull.Value;
                                    }
                                }
                            }

                            dataTable.Rows.Add(dataRow);

                            processedRows++;
                            // Integer math multiplies before dividing. With a range from 10 to 50
                            // and 200 data rows, 50 processed rows give 10 + 50*40/200 = 20.
                            int progress = startProgress + (processedRows * rangeProgress / totalRows);
                            progressForm.UpdateProgress(progress);
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // The message gives the sheet rows of the failed block. Rows of that block
                        // added before the error stay in the table.
                        MessageBox.Show($"Error reading data chunk from row {rowStart} to {rowEnd}. {ex.Message}",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        if (currentRange != null && System.Runtime.InteropServices.Marshal.IsComObject(currentRange))
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(currentRange);
                        }
                    }
                }
            }
            finally
            {
                
                // This finally block runs on every exit, including the early returns for an empty
                // sheet or unreadable headers.
                if (headerRow != null && System.Runtime.InteropServices.Marshal.IsComObject(headerRow))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(headerRow);
                }
                if (usedRange != null && System.Runtime.InteropServices.Marshal.IsComObject(usedRange))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(usedRange);
                }

                // Objects created inline, such as the Cells references passed to Range and the
                // Rows and Columns collections, have no variable to release. The two
                // collect-and-finalize passes let their wrappers be finalized so Excel's
                // references drop.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return dataTable;

        }

        /// <summary>
        /// Splits each header at ':' and fills the caller's mapping and list. The list gets keys in
        /// column order, and the mapping's value is always the full header. A header with no colon,
        /// or whose text after the first colon is a type in allowedTypes, is keyed by its trimmed
        /// name. Any other header is keyed by its full text. For example, with ElementId allowed,
        /// "Category_RegularHandle : ElementId" gives the key "Category_RegularHandle". Both
        /// collections are added to but not cleared, so a key already present is skipped and the
        /// first occurrence wins.
        /// </summary>
        public static void GetParameterMapping(Worksheet activeWorksheet, HashSet<string> allowedTypes, 
            Dictionary<string, string> parameterMapping, List<string> parameters
            , Dictionary<string, string> renameMapping = null )
        {
            var worksheetColumns = GetWorksheetColumns(activeWorksheet, renameMapping);

            for (int i = 0; i < worksheetColumns.Count; i++)
            {
                var fullColumnName = worksheetColumns[i];
                var columnParts = fullColumnName.Split(':');
                var cleanedKey = columnParts[0].Trim();

                // A header that is blank before its first colon, such as ":Text", is ignored.
                if (string.IsNullOrEmpty(cleanedKey))
                {
                    continue;
                }
                
                if (columnParts.Length > 1)
                {
                    var parameterType = columnParts[1].Trim();
                    if (allowedTypes.Contains(parameterType))
                    {
                        if (!parameterMapping.ContainsKey(cleanedKey))
                        {
                            parameterMapping[cleanedKey] = fullColumnName;
                            parameters.Add(cleanedKey);
                        }
                    }
                    else
                    {
                        if (!parameterMapping.ContainsKey(fullColumnName))
                        {
                            parameterMapping[fullColumnName] = fullColumnName;
                            parameters.Add(fullColumnName);
                        }
                    }
                }
                else
                {
                    if (!parameterMapping.ContainsKey(cleanedKey))
                    {
                        parameterMapping[cleanedKey] = fullColumnName;
                        parameters.Add(cleanedKey);
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the header row and returns the names after renaming, in column order, with
        /// later duplicates dropped. Its rules match WorksheetToDataTable's column naming. A null
        /// or empty sheet shows a message and returns an empty list.
        /// </summary>
        public static List<string> GetWorksheetColumns(Worksheet workSheet,
            Dictionary<string, string> renameMapping = null)
        {
            if (renameMapping == null)
            {
                renameMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                renameMapping.Add("Category : ElementId", "Category_RegularHandle : ElementId");
            }
            var columnList = new List<string>();

            if (workSheet == null)
            {
                MessageBox.Show("Invalid worksheet.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return columnList;
            }

            Range usedRange = null;
            Range headerRow = null;

            try
            {
                usedRange = workSheet.UsedRange;

                if (usedRange == null || usedRange.Cells.Count == 0)
                {
                    MessageBox.Show(
                        "The worksheet is empty or contains an invalid range.", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return columnList;
                }

                int cols = usedRange.Columns.Count;

                try
                {
                    // Rows 1 and 2 are read so that Value2 is an array even when there is one column.
                    headerRow = workSheet.Range[workSheet.Cells[1, 1], workSheet.Cells[2, cols]];
                    var headerValues = (object[,])headerRow.Value2;

                    for (int col = 1; col <= cols; col++)
                    {
                        string columnName = headerValues[1, col]?.ToString() ?? $"Column {col}";
                        string mappedColumnName = columnName;

                        // renameMapping is never null here, because the default is put in place
                        // above.
                        if (renameMapping.ContainsKey(columnName))
                        {
                            mappedColumnName = renameMapping[columnName];
                        }

                        if (!columnList.Contains(mappedColumnName))
                        {
                            columnList.Add(mappedColumnName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After a read error, the names collected before the failure are still
                    // returned.
                    MessageBox.Show("Error reading columns: " + ex.Message, "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                if (headerRow != null && System.Runtime.InteropServices.Marshal.IsComObject(headerRow))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(headerRow);
                }
                if (usedRange != null && System.Runtime.InteropServices.Marshal.IsComObject(usedRange))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(usedRange);
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return columnList;
        }

        /// <summary>
        /// Writes a header in row 1 and the data from row 2, in blocks of 1000 rows, and then
        /// formats the sheet. The method also changes the caller's DataTable, moving any "ReadOnly
        /// Parameters" column to the last position.
        /// </summary>
        public static void WriteDataTableToSheet(DataTable dataTable, Worksheet worksheet, 
            ProgressForm progressForm, int startProgress, int endProgress)
        {
            // Move "ReadOnly Parameters" column to the end if it exists
            if (dataTable.Columns.Contains("ReadOnly Parameters"))
            {
                var readOnlyColumn = dataTable.Columns["ReadOnly Parameters"];
                // Removing a column drops its values from every row, so they are saved first and
                // copied back after the column is added again at the end.
                var values = new object[dataTable.Rows.Count];
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    values[i] = dataTable.Rows[i][readOnlyColumn];
                }
                dataTable.Columns.Remove(readOnlyColumn);
                dataTable.Columns.Add(readOnlyColumn);
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    dataTable.Rows[i][readOnlyColumn] = values[i];
                }
            }

            // Header
            worksheet.Range[worksheet.Cells[1, 1],
                    worksheet.Cells[1, dataTable.Columns.Count]]
                .Value = dataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();

            var rows = dataTable.Rows.Count;
            var columns = dataTable.Columns.Count;

            var rangeProgress = endProgress - startProgress;

            for (int i = 0; i < rows; i += 1000) // Process in chunks of 1000 rows
            {
                // Cancellation is checked only between blocks. Blocks already written stay on the
                // sheet.
                progressForm.GetCancellationToken().ThrowIfCancellationRequested();
                int chunkRows = Math.Min(1000, rows - i);
                // Data row i + j goes to sheet row i + j + 2, because row 1 holds the header. For
                // example, the block at i = 1000 fills rows 1002–2001. Excel accepts this 0-based
                // array because its shape matches the range.
                var values = new object[chunkRows, columns];

                for (int j = 0; j < chunkRows; j++)
                {
                    for (int k = 0; k < columns; k++)
                    {
                        values[j, k] = dataTable.Rows[i + j][k];
                    }
                }

                worksheet.Range[worksheet.Cells[i + 2, 1],
                        worksheet.Cells[i + 2 + chunkRows - 1, columns]]
                    .Value = values;

                // With 2500 rows and progress from 50 to 100, the second block reports 50 +
                // 2000*50/2500 = 90. A table with no rows never enters the loop, so there is no
                // division by zero.
                int progress = startProgress + (i + chunkRows) * rangeProgress / rows;
                progressForm.UpdateProgress(progress);
            }

            // Add autofilter
            worksheet.Range[worksheet.Cells[1, 1],
                    worksheet.Cells[1, columns]]
                .AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);

            // Highlight the first column
            var firstColumn = (Range)worksheet.Columns[1, Type.Missing];
            firstColumn.Font.Bold = true;
            // Colors.accent3 fills the whole first column, header cell included. The header
            // formatting that follows then gives A1 its own fill.
            firstColumn.Interior.Color = Colors.accent3;

            // Color the header with the accent color, bold white text
            var headerRow = (Range)worksheet.Rows[1, Type.Missing];
            // Row 1 is formatted after column 1, so cell A1 ends with the header's accent1 fill
            // and white text.
            headerRow.Font.Bold = true;
            // Interop Color takes an OLE color integer, which ColorTranslator.ToOle produces from
            // the .NET color.
            headerRow.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            headerRow.Interior.Color = Colors.accent1;

            // Freeze Panes splits above and left of the active cell, so activating A2 freezes only
            // the header row. Both calls act on the active window, so this worksheet needs to be
            // the one shown there.
            worksheet.Range["A2"].Activate();
            worksheet.Application.ActiveWindow.FreezePanes = true;

            // The font is set before AutoFit, so column widths are measured with Calibri 12.
            worksheet.Cells.Font.Name = "Calibri";
            worksheet.Cells.Font.Size = 12;

            worksheet.Columns.AutoFit();
            worksheet.Activate();
        }

        /// <summary>
        /// Turning AutoFilterMode off removes the filter dropdowns and shows all rows. A sheet
        /// without a filter is left as it is.
        /// </summary>
        public static void RemoveAutoFilter(Worksheet worksheet)
        {
            if (worksheet.AutoFilter != null)
            {
                worksheet.AutoFilterMode = false;
            }
        }

        /// <summary>
        /// Returns true only when the path names an existing file that is not a directory and can
        /// be opened for reading at this moment. Any exception, such as a null or malformed path,
        /// denied access or an exclusive lock, gives false. The stream is closed as soon as it
        /// opens.
        /// </summary>
        public static bool IsFileReadable(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists && (fileInfo.Attributes & FileAttributes.Directory) == 0)
                {
                    using (var stream = fileInfo.OpenRead())
                    {
                        // Check if the file exists and can be opened for reading
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Return false if the path does not represent a valid file
            return false;
        }

        #endregion
        /// <summary>
        /// Turns the meshes of the root node's direct children into Helix models. Deeper nodes are
        /// not visited, and node transforms are not applied to the vertices. nodeIDs filters by
        /// node name, and null includes every such node. colorData and transparencyData, keyed by
        /// node name, are written into the scene's materials before conversion. boundingBox is
        /// widened by every vertex that is converted.
        /// </summary>
        public static HelixToolkit.Wpf.SharpDX.GroupModel3D CreateGroupModel3D(
        Assimp.Scene scene,
        BoundingBox boundingBox,
        Dictionary<string, Assimp.Color4D> colorData = null,
        Dictionary<string, float> transparencyData = null,
        List<string> nodeIDs = null)
        {
            var groupModel = new HelixToolkit.Wpf.SharpDX.GroupModel3D();

            var meshes = scene.Meshes;
            var nodes = scene.RootNode.Children;
            var materials = scene.Materials;

            foreach (var node in nodes)
            {
                if (!node.HasMeshes) continue;
                var currentNodeID = node.Name;
                if (nodeIDs != null && !nodeIDs.Contains(currentNodeID))
                {
                    continue;
                }

                foreach (var meshIndex in node.MeshIndices)
                {
                    var mesh = meshes[meshIndex];
                    var material = materials[mesh.MaterialIndex];

                    // This changes the scene's own Material. Meshes of other nodes with the same
                    // MaterialIndex share it, and the change remains in the scene after the call.
                    if (colorData != null && colorData.ContainsKey(currentNodeID))
                    {
                        material.ColorDiffuse = colorData[currentNodeID];
                        material.ColorAmbient = colorData[currentNodeID];
                        material.ColorEmissive = colorData[currentNodeID];
                    }

                    if (transparencyData != null && transparencyData.TryGetValue(currentNodeID, out var val))
                    {
                        // The opacity set here becomes the alpha of the diffuse and emissive
                        // colors built in ConvertMeshToModel3D.
                        material.Opacity = val;
                    }

                    // Every vertex of the included meshes widens boundingBox. Because BoundingBox
                    // is a class, the caller's instance accumulates the bounds across meshes.
                    groupModel.Children.Add(ConvertMeshToModel3D(mesh, material, boundingBox));
                }
            }

            return groupModel;
        }

        /// <summary>
        /// Converts one mesh into Helix geometry. Each vertex (x, y, z) becomes (x, z, -y), so (1,
        /// 2, 3) becomes (1, 3, -2). Face indices are joined without their face sizes, so faces are
        /// expected to be triangles. The Select lambda runs once per vertex while the collection is
        /// built, and that is when boundingBox grows.
        /// </summary>
        private static HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D ConvertMeshToModel3D(Mesh mesh, Material material, BoundingBox boundingBox)
        {
            var geometry = new HelixToolkit.Wpf.SharpDX.MeshGeometry3D
            {
                Positions = new HelixToolkit.Wpf.SharpDX.Vector3Collection(mesh.Vertices.Select(v =>
                {
                    var transformedVertex = new SharpDX.Vector3(v.X, v.Z, -v.Y);

                    // Update bounding box
                    boundingBox.Expand(transformedVertex);
                    return transformedVertex;
                }))
            };

            geometry.Indices = new HelixToolkit.Wpf.SharpDX.IntCollection(mesh.Faces.SelectMany(f => f.Indices));
            // The normals turn the same way as the vertices.
            geometry.Normals = new HelixToolkit.Wpf.SharpDX.Vector3Collection(mesh.Normals.Select(n => new SharpDX.Vector3(n.X, n.Z, -n.Y)));

            // A material without opacity gets 0.8. That alpha is used for diffuse and emissive,
            // and for ambient only when ambient is missing; an ambient color that exists keeps its
            // own alpha. Each missing color becomes light grey at 0.9.
            float opacity = material.HasOpacity ? material.Opacity : 0.8f;

            var diffuseColor = material.HasColorDiffuse
                ? new Color4(material.ColorDiffuse.R, material.ColorDiffuse.G, material.ColorDiffuse.B, opacity)
                : new Color4(0.9f, 0.9f, 0.9f, opacity); 

            var emissiveColor = material.HasColorEmissive
                ? new Color4(material.ColorEmissive.R, material.ColorEmissive.G, material.ColorEmissive.B, opacity)
                : new Color4(0.9f, 0.9f, 0.9f, opacity); 

            var ambientColor = material.HasColorAmbient
                ? new Color4(material.ColorAmbient.R, material.ColorAmbient.G, material.ColorAmbient.B, material.ColorAmbient.A)
                : new Color4(0.9f, 0.9f, 0.9f, opacity); 

            return new HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D
            {
                Geometry = geometry,
                Material = new HelixToolkit.Wpf.SharpDX.PhongMaterial()
                {
                    DiffuseColor = diffuseColor,
                    EmissiveColor = emissiveColor,
                    AmbientColor = ambientColor
                }
            };
        }

        /// <summary>
        /// A min/max accumulator. Inside Utils this nested class, not SharpDX's BoundingBox, is the
        /// type CreateGroupModel3D takes.
        /// </summary>
        public class BoundingBox
        {
            public SharpDX.Vector3 Minimum { get; set; }
            public SharpDX.Vector3 Maximum { get; set; }

            public BoundingBox()
            {
                // The box starts inverted, so the first Expand sets both corners to that point.
                // Until then Minimum is greater than Maximum, which marks the box as empty.
                Minimum = new SharpDX.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Maximum = new SharpDX.Vector3(float.MinValue, float.MinValue, float.MinValue);
            }

            public void Expand(SharpDX.Vector3 point)
            {
                // Grows each axis on its own. Expanding with (1,2,3) and then (-1,5,0) gives a
                // minimum of (-1,2,0) and a maximum of (1,5,3).
                Minimum = SharpDX.Vector3.Min(Minimum, point);
                Maximum = SharpDX.Vector3.Max(Maximum, point);
            }
        }

        /// <summary>
        /// Finds the row of projectsSheet whose Worksheet text exactly equals worksheetName and
        /// parses its Type. When there is no such row, the type is IFC if any mapping key matches
        /// an IFC candidate name, ignoring case, and REVIT otherwise. Column choices are then set
        /// for that type. The outputs receive defaults first, so they are assigned on every false
        /// return as well. projectsSheet must have Worksheet and Type columns.
        /// </summary>
        public static bool TryDetectProjectType(string worksheetName,
            DataTable projectsSheet,
            Dictionary<string, string> parameterMapping,
            out ProjectType projectType,
            out string categoryColumn,
            out string typeColumn)
        {
            projectType = ProjectType.REVIT;
            categoryColumn = "Category";
            typeColumn = null;

            var projectRow = projectsSheet.AsEnumerable()
                .FirstOrDefault(row => row["Worksheet"].ToString() == worksheetName);

            if (projectRow != null)
            {
                // A DBNull Type gives empty text, TryParse fails, and the method shows the warning
                // and returns false.
                var typeString = projectRow["Type"]?.ToString();
                if (!Enum.TryParse(typeString, out projectType))
                {
                    MessageBox.Show(
                        Resources.MessageSheetCompatibility,
                        Resources.TextCompanyTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // assume IFC if contains likely ifcType columns
                var ifcCandidates = new[] { "IfcType", "Objecttype", "ObjectType", "Object Type", "Name" };

                typeColumn = parameterMapping.Keys
                    .FirstOrDefault(k => ifcCandidates.Contains(k, StringComparer.OrdinalIgnoreCase));

                // The typeColumn found here is replaced by the IFC branch below.
                projectType = typeColumn != null ? ProjectType.IFC : ProjectType.REVIT;
            }

            // Now apply defaults based on detected type
            if (projectType == ProjectType.REVIT)
            {
                // The key's own casing is returned when the mapping has the column. Otherwise the
                // literal default is returned even though no such column exists.
                categoryColumn = parameterMapping.Keys
                        .FirstOrDefault(k => k.Equals("Category", StringComparison.OrdinalIgnoreCase))
                    ?? "Category";

                typeColumn = parameterMapping.Keys
                        .FirstOrDefault(k => k.Equals("Type Name", StringComparison.OrdinalIgnoreCase))
                    ?? "Type Name";
            }
            else if (projectType == ProjectType.IFC)
            {
                var possibleTypes = new[] { "IfcType", "Objecttype", "ObjectType", "Object Type", "Name" };
                // This lookup uses the dictionary's own comparer and the candidate order, so
                // IfcType is chosen over Name when both exist. With a case-sensitive dictionary, a
                // key such as "ifctype" that matched the case-insensitive detection is not found
                // here, and the method returns false.
                typeColumn = possibleTypes.FirstOrDefault(col => parameterMapping.ContainsKey(col));

                if (string.IsNullOrEmpty(typeColumn))
                {
                    MessageBox.Show(
                        Resources.MessageSheetCompatibility,
                        Resources.TextCompanyTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return false;
                }

            }
            else
            {
                // Any parsed value other than REVIT or IFC, including a numeric string that
                // Enum.TryParse accepts, ends here with the warning.
                MessageBox.Show(
                    Resources.MessageSheetCompatibility,
                    Resources.TextCompanyTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }
    }
}
