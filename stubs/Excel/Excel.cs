// Stand-in for Excel's interop API (Microsoft.Office.Interop.Excel), written for this project from
// the calls in src/StoreBalanceUpload.cs: no COM, no Excel; real .xls files read and written with NPOI (HSSF).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS;
using NPOI.SS.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public bool Visible { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>Closes the open workbooks without saving them, as Excel does when told to quit.</summary>
        public void Quit()
        {
            Workbooks.Clear();
        }
    }

    public class Workbooks
    {
        private readonly List<Workbook> books = new List<Workbook>();

        public Workbook this[int index] => books[index - 1];

        public Workbook Open(string filename)
        {
            var book = new Workbook(filename);
            books.Add(book);
            return book;
        }

        internal void Clear()
        {
            books.Clear();
        }
    }

    public class Workbook
    {
        private readonly string path;
        private readonly IWorkbook book;

        internal Workbook(string path)
        {
            this.path = path;
            using (var stream = File.OpenRead(path))
            {
                book = new HSSFWorkbook(stream);
            }
            Sheets = new Sheets(book);
        }

        public Sheets Sheets { get; }

        /// <summary>Writes the workbook back to the file it was opened from.</summary>
        public void Save()
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                book.Write(stream);
            }
        }
    }

    public class Sheets
    {
        private readonly IWorkbook book;

        internal Sheets(IWorkbook book)
        {
            this.book = book;
        }

        public int Count => book.NumberOfSheets;

        public object this[int index] => new Worksheet(book.GetSheetAt(index - 1));
    }

    public class Worksheet
    {
        private readonly ISheet sheet;

        internal Worksheet(ISheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>All rows of the sheet; its Count is the sheet's row limit, 65536 for .xls, as in Excel.</summary>
        public Range Rows => new Range(sheet, 1, 1, SpreadsheetVersion.EXCEL97.MaxRows, SpreadsheetVersion.EXCEL97.MaxColumns, true);

        /// <summary>All cells; Cells[row, column] is one cell, 1-based.</summary>
        public Range Cells => new Range(sheet, 1, 1, SpreadsheetVersion.EXCEL97.MaxRows, SpreadsheetVersion.EXCEL97.MaxColumns, false);

        /// <summary>Range[cell1, cell2] is the block from one cell to the other.</summary>
        public Range Range => Cells;
    }

    public class Range
    {
        private readonly ISheet sheet;
        private readonly int row1, column1, row2, column2;
        private readonly bool byRows;

        internal Range(ISheet sheet, int row1, int column1, int row2, int column2, bool byRows)
        {
            this.sheet = sheet;
            this.row1 = row1;
            this.column1 = column1;
            this.row2 = row2;
            this.column2 = column2;
            this.byRows = byRows;
        }

        public int Count => byRows ? row2 - row1 + 1 : (row2 - row1 + 1) * (column2 - column1 + 1);

        /// <summary>[row, column] (numbers, relative to this range) gives one cell; [range, range] the block spanning both.</summary>
        public Range this[object cell1, object cell2]
        {
            get
            {
                if (cell1 is Range first && cell2 is Range last)
                {
                    return new Range(sheet, first.row1, first.column1, last.row2, last.column2, false);
                }
                int row = row1 + Convert.ToInt32(cell1) - 1;
                int column = column1 + Convert.ToInt32(cell2) - 1;
                return new Range(sheet, row, column, row, column, false);
            }
        }

        /// <summary>One cell's value: a number as double, text as string, a bool, null when empty; set writes a number or text.</summary>
        public object Value2
        {
            get
            {
                ICell cell = sheet.GetRow(TopRow)?.GetCell(LeftColumn);
                if (cell == null)
                {
                    return null;
                }
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric:
                        return cell.NumericCellValue;
                    case CellType.String:
                        return cell.StringCellValue;
                    case CellType.Boolean:
                        return cell.BooleanCellValue;
                    default:
                        return null;
                }
            }
            set
            {
                IRow row = sheet.GetRow(TopRow) ?? sheet.CreateRow(TopRow);
                ICell cell = row.GetCell(LeftColumn) ?? row.CreateCell(LeftColumn);
                if (value == null)
                {
                    row.RemoveCell(cell);
                }
                else if (value is string text)
                {
                    cell.SetCellValue(text);
                }
                else
                {
                    cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
            }
        }

        private int TopRow
        {
            get
            {
                if (row1 != row2 || column1 != column2)
                {
                    throw new NotSupportedException("Value2 of this stand-in reads and writes one cell only.");
                }
                return row1 - 1;
            }
        }

        private int LeftColumn => column1 - 1;
    }
}
