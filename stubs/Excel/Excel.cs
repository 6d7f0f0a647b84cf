// Stand-in for Microsoft.Office.Interop.Excel. Excel is a host program reached over COM, and
// neither it nor its interop package can be had here. This holds a workbook in memory with the
// members that GalbeNor.Utils calls: values and formatting written through a range read back
// through the same cells, row or column. Nothing is drawn; AutoFit does nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAutoFilterOperator
    {
        xlAnd = 1
    }

    /// <summary>
    /// A workbook in memory; add sheets through Worksheets.Add().
    /// </summary>
    public class Workbook
    {
        public Sheets Worksheets { get; } = new Sheets(new Application());
    }

    /// <summary>
    /// The sheets of a workbook, in the order they were added.
    /// </summary>
    public class Sheets : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();
        private readonly Application application;

        internal Sheets(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Adds an empty sheet named "SheetN", as Excel does.
        /// </summary>
        public Worksheet Add()
        {
            var sheet = new Worksheet(application) { Name = "Sheet" + (sheets.Count + 1) };
            sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            return sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Application
    {
        public Window ActiveWindow { get; } = new Window();
        public Range ActiveCell { get; internal set; }
        public Worksheet ActiveSheet { get; internal set; }
    }

    public class Window
    {
        /// <summary>
        /// Freezes the rows and columns above and left of the application's active cell.
        /// </summary>
        public bool FreezePanes { get; set; }
    }

    public class Font
    {
        public object Bold { get; set; }
        public object Color { get; set; }
        public object Name { get; set; }
        public object Size { get; set; }
    }

    public class Interior
    {
        public object Color { get; set; }
    }

    public class AutoFilter
    {
        internal AutoFilter(Range range)
        {
            Range = range;
        }

        /// <summary>
        /// The range whose first row holds the filter's dropdowns.
        /// </summary>
        public Range Range { get; }
    }

    public class Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;

        private readonly Dictionary<(int, int), object> values = new Dictionary<(int, int), object>();
        internal readonly Dictionary<(int, int, int, int), Font> Fonts = new Dictionary<(int, int, int, int), Font>();
        internal readonly Dictionary<(int, int, int, int), Interior> Interiors = new Dictionary<(int, int, int, int), Interior>();

        internal Worksheet(Application application)
        {
            Application = application;
        }

        public string Name { get; set; }
        public Application Application { get; }

        /// <summary>
        /// The sheet's filter, or null when it has none.
        /// </summary>
        public AutoFilter AutoFilter { get; internal set; }

        /// <summary>
        /// Setting false removes the filter.
        /// </summary>
        public bool AutoFilterMode
        {
            get { return AutoFilter != null; }
            set
            {
                if (!value)
                {
                    AutoFilter = null;
                }
            }
        }

        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns, RangeKind.Cells);
        public Range Rows => Cells.Rows;
        public Range Columns => Cells.Columns;

        /// <summary>
        /// Range[cell1, cell2] spans two cells; Range["A2"] is one cell by its address.
        /// </summary>
        public RangeIndexer Range => new RangeIndexer(this);

        /// <summary>
        /// A1 to the last row and column holding a value; A1 alone when the sheet is empty.
        /// </summary>
        public Range UsedRange
        {
            get
            {
                int lastRow = values.Keys.Select(k => k.Item1).DefaultIfEmpty(1).Max();
                int lastColumn = values.Keys.Select(k => k.Item2).DefaultIfEmpty(1).Max();
                return new Range(this, 1, 1, lastRow, lastColumn, RangeKind.Cells);
            }
        }

        public void Activate()
        {
            Application.ActiveSheet = this;
        }

        internal object GetValue(int row, int column)
        {
            values.TryGetValue((row, column), out object value);
            return value;
        }

        internal void SetValue(int row, int column, object value)
        {
            if (value == null)
            {
                values.Remove((row, column));
            }
            else
            {
                values[(row, column)] = value;
            }
        }
    }

    /// <summary>
    /// What a range's [row, column] indexer and Count walk over.
    /// </summary>
    internal enum RangeKind
    {
        Cells,
        Rows,
        Columns
    }

    public class RangeIndexer
    {
        private readonly Worksheet sheet;

        internal RangeIndexer(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Range this[object cell1, object cell2 = null]
        {
            get
            {
                var first = cell1 as Range ?? FromAddress((string)cell1);
                var last = cell2 as Range ?? first;
                return new Range(sheet, first.Row, first.Column, last.LastRow, last.LastColumn, RangeKind.Cells);
            }
        }

        /// <summary>
        /// Reads an address such as "B12": the letters give the column, the digits the row.
        /// </summary>
        private Range FromAddress(string address)
        {
            int column = 0;
            int i = 0;
            for (; i < address.Length && char.IsLetter(address[i]); i++)
            {
                column = column * 26 + char.ToUpperInvariant(address[i]) - 'A' + 1;
            }
            int row = int.Parse(address.Substring(i));
            return new Range(sheet, row, column, row, column, RangeKind.Cells);
        }
    }

    /// <summary>
    /// A block of cells from (Row, Column) to (LastRow, LastColumn) on one sheet.
    /// </summary>
    public class Range
    {
        private readonly Worksheet sheet;
        private readonly RangeKind kind;

        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn, RangeKind kind)
        {
            this.sheet = sheet;
            this.kind = kind;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        public int Row { get; }
        public int Column { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }

        private (int, int, int, int) Area => (Row, Column, LastRow, LastColumn);

        /// <summary>
        /// The cell at 1-based [row, column] inside this range. On Rows or Columns a missing
        /// second index gives that whole row or column.
        /// </summary>
        public Range this[object rowIndex, object columnIndex]
        {
            get
            {
                int index = Convert.ToInt32(rowIndex);
                if (columnIndex is Missing && kind == RangeKind.Rows)
                {
                    return new Range(sheet, Row + index - 1, Column, Row + index - 1, LastColumn, RangeKind.Cells);
                }
                if (columnIndex is Missing && kind == RangeKind.Columns)
                {
                    return new Range(sheet, Row, Column + index - 1, LastRow, Column + index - 1, RangeKind.Cells);
                }
                int row = Row + index - 1;
                int column = Column + Convert.ToInt32(columnIndex) - 1;
                return new Range(sheet, row, column, row, column, RangeKind.Cells);
            }
        }

        public Range Cells => new Range(sheet, Row, Column, LastRow, LastColumn, RangeKind.Cells);
        public Range Rows => new Range(sheet, Row, Column, LastRow, LastColumn, RangeKind.Rows);
        public Range Columns => new Range(sheet, Row, Column, LastRow, LastColumn, RangeKind.Columns);

        public int Count
        {
            get
            {
                int rows = LastRow - Row + 1;
                int columns = LastColumn - Column + 1;
                return kind == RangeKind.Rows ? rows : kind == RangeKind.Columns ? columns : rows * columns;
            }
        }

        /// <summary>
        /// Set from one value (every cell), a one-row array or a 2-D array of any lower bounds,
        /// written from the range's first cell. Reads as Value2.
        /// </summary>
        public object Value
        {
            get { return Value2; }
            set
            {
                if (value is Array block && block.Rank == 2)
                {
                    for (int i = 0; i < block.GetLength(0); i++)
                    {
                        for (int j = 0; j < block.GetLength(1); j++)
                        {
                            sheet.SetValue(Row + i, Column + j,
                                block.GetValue(i + block.GetLowerBound(0), j + block.GetLowerBound(1)));
                        }
                    }
                }
                else if (value is Array line)
                {
                    for (int j = 0; j < line.Length; j++)
                    {
                        sheet.SetValue(Row, Column + j, line.GetValue(j + line.GetLowerBound(0)));
                    }
                }
                else
                {
                    for (int row = Row; row <= LastRow; row++)
                    {
                        for (int column = Column; column <= LastColumn; column++)
                        {
                            sheet.SetValue(row, column, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One cell gives its value; a larger range gives a 1-based object[,], as Excel does.
        /// </summary>
        public object Value2
        {
            get
            {
                if (Row == LastRow && Column == LastColumn)
                {
                    return sheet.GetValue(Row, Column);
                }
                int rows = LastRow - Row + 1;
                int columns = LastColumn - Column + 1;
                var result = (object[,])Array.CreateInstance(typeof(object), new[] { rows, columns }, new[] { 1, 1 });
                for (int i = 1; i <= rows; i++)
                {
                    for (int j = 1; j <= columns; j++)
                    {
                        result[i, j] = sheet.GetValue(Row + i - 1, Column + j - 1);
                    }
                }
                return result;
            }
        }

        public Font Font => Formatting(sheet.Fonts);
        public Interior Interior => Formatting(sheet.Interiors);

        /// <summary>
        /// Formatting is kept per block, so it reads back through a range of the same cells.
        /// </summary>
        private T Formatting<T>(Dictionary<(int, int, int, int), T> formats) where T : new()
        {
            if (!formats.TryGetValue(Area, out T format))
            {
                format = new T();
                formats[Area] = format;
            }
            return format;
        }

        public void AutoFilter(object field, object criteria1, XlAutoFilterOperator @operator, object criteria2,
            object visibleDropDown)
        {
            sheet.AutoFilter = new AutoFilter(this);
        }

        public void AutoFit()
        {
        }

        public void Activate()
        {
            sheet.Application.ActiveCell = this;
        }
    }
}
