using System;
using System.IO;
using System.Reflection;
using ClientUI;
using NPOI.HSSF.UserModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GlobalPar and Target read the dataset once, at first use, so every test class runs in this
    /// collection, whose fixture opens the sample before any test touches them.
    /// </summary>
    [CollectionDefinition("Sample")]
    public class SampleCollection : ICollectionFixture<SampleFixture>
    {
    }

    public class SampleFixture
    {
        public SampleFixture()
        {
            Sample.Open();
        }
    }

    public static class Sample
    {
        public static readonly string File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Input", "Sample.xls");

        /// <summary>Loads the sample through frmData.BuildDataSet, as File > Open does.</summary>
        public static void Open()
        {
            using (frmData form = new frmData())
                Call(form, "BuildDataSet", File);
        }

        /// <summary>Calls one of frmData's private methods, as its menu and picture do.</summary>
        public static void Call(frmData form, string method, params object[] args)
        {
            typeof(frmData).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        public static void Set(frmData form, string field, object value)
        {
            typeof(frmData).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
        }

        /// <summary>A copy of the sample with one cell set to text, in a temporary file.</summary>
        public static string CopyWith(string sheet, int row, int column, string text)
        {
            HSSFWorkbook workbook;
            using (FileStream stream = System.IO.File.OpenRead(File))
                workbook = new HSSFWorkbook(stream);
            if (text == null)
                workbook.RemoveSheetAt(workbook.GetSheetIndex(sheet));
            else
            {
                NPOI.SS.UserModel.IRow sheetRow = workbook.GetSheet(sheet).GetRow(row) ?? workbook.GetSheet(sheet).CreateRow(row);
                (sheetRow.GetCell(column) ?? sheetRow.CreateCell(column)).SetCellValue(text);
            }
            string copy = Path.GetTempFileName();
            using (FileStream stream = System.IO.File.Create(copy))
                workbook.Write(stream);
            return copy;
        }
    }
}
