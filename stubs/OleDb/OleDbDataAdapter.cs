// Stand-in for the Jet OLE DB provider (Excel 8.0), which Windows alone has: Fill reads the
// command's sheet or range with NPOI's HSSF as Jet does with HDR=Yes.
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace System.Data.OleDb
{
    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        /// <summary>
        /// Adds a table of that name to the dataset, or appends to one already there. The first
        /// row of the range names the columns (a blank header is F1, F2 ... by its place), the rows
        /// below are the data. [Sheet$] is the sheet's used area; an explicit range keeps all its
        /// columns, and its rows down to the last one that holds a value.
        /// </summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            Match match = Regex.Match(SelectCommand.CommandText, @"\[([^\]$]+)\$([A-Za-z]+\d+:[A-Za-z]+\d+)?\]");
            ISheet sheet = SelectCommand.Connection.Workbook.GetSheet(match.Groups[1].Value);
            if (sheet == null)
                throw new OleDbException("The workbook has no sheet '" + match.Groups[1].Value + "'.");

            int firstRow, lastRow, firstCol, lastCol;
            if (match.Groups[2].Success)
            {
                CellRangeAddress range = CellRangeAddress.ValueOf(match.Groups[2].Value.ToUpperInvariant());
                firstRow = range.FirstRow;
                firstCol = range.FirstColumn;
                lastCol = range.LastColumn;
                lastRow = firstRow;
                for (int r = firstRow + 1; r <= range.LastRow; r++)
                    for (int c = firstCol; c <= lastCol; c++)
                        if (CellValue(sheet.GetRow(r), c) != DBNull.Value)
                            lastRow = r;
            }
            else
            {
                firstRow = sheet.FirstRowNum;
                lastRow = sheet.LastRowNum;
                firstCol = int.MaxValue;
                lastCol = -1;
                for (int r = firstRow; r <= lastRow; r++)
                {
                    IRow row = sheet.GetRow(r);
                    if (row != null && row.LastCellNum > 0)
                    {
                        firstCol = Math.Min(firstCol, row.FirstCellNum);
                        lastCol = Math.Max(lastCol, row.LastCellNum - 1);
                    }
                }
            }

            DataTable table = dataSet.Tables.Contains(srcTable) ? dataSet.Tables[srcTable] : dataSet.Tables.Add(srcTable);
            for (int c = firstCol; c <= lastCol; c++)
            {
                object header = CellValue(sheet.GetRow(firstRow), c);
                string name = header == DBNull.Value ? "F" + (c - firstCol + 1) : header.ToString();
                if (!table.Columns.Contains(name))
                    table.Columns.Add(name, typeof(object));
            }
            for (int r = firstRow + 1; r <= lastRow; r++)
            {
                DataRow dataRow = table.NewRow();
                for (int c = firstCol; c <= lastCol; c++)
                    dataRow[c - firstCol] = CellValue(sheet.GetRow(r), c);
                table.Rows.Add(dataRow);
            }
            return lastRow - firstRow;
        }

        /// <summary>A number as double, text as string, a formula as its cached value, else DBNull.</summary>
        private static object CellValue(IRow row, int column)
        {
            ICell cell = row == null ? null : row.GetCell(column);
            if (cell == null)
                return DBNull.Value;
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue.Length == 0 ? (object)DBNull.Value : cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return DBNull.Value;
            }
        }
    }
}
