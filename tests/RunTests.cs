/*
 * Drives frmData through reflection over the sample workbook and checks what it writes. Each test
 * sets the private scenarioName and outputPath fields and then calls a private step: one clicks
 * the run picture on a shown form, the other calls Simulation on a form that is never shown. Both
 * then reopen with NPOI the .xls the form wrote into a new temporary folder and check sheet sizes
 * and chosen cells. The run test also checks the VehOutput table that the form filled in the
 * shared DataHandler.dsCCM.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClientUI;
using DataAccess;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Tests
{
    [Collection("Sample")]
    public class RunTests
    {
        [Fact]
        public void RunWritesTheOutputWorkbookAndShowsVehOutput()
        {
            // The GUID folder gives each run a new output path, so the workbook read below comes
            // from this run rather than an earlier one.
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Output");
            using (frmData form = new frmData())
            {
                form.Show();
                // File > Open: the workbook is loaded and the scenario name taken from GlobalPar.
                Sample.Call(form, "BuildDataSet", Sample.File);
                Sample.Set(form, "scenarioName", GlobalPar.ScenarioName);
                Sample.Set(form, "outputPath", output + "\\");
                Sample.Call(form, "picRun_Click", form, EventArgs.Empty);

                Assert.Equal("Done.", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
                Assert.False(form.Controls.OfType<PictureBox>().Single().Enabled);
                Assert.Contains(form.Controls.OfType<DataGridView>(), grid => grid.DataSource == DataHandler.dsCCM.VehOutput);
            }

            // The table lives in the static DataHandler.dsCCM, so it can still be read after the
            // form is disposed.
            CCMData.VehOutputDataTable vehOutput = DataHandler.dsCCM.VehOutput;
            Assert.Equal(10, vehOutput.Rows.Count);
            Assert.Contains(vehOutput, row => !row["Sales"].Equals(row["BaselineSales"]));

            HSSFWorkbook workbook;
            using (FileStream stream = File.OpenRead(Path.Combine(output, "CCM_Output_Sample.xls")))
                workbook = new HSSFWorkbook(stream);
            ISheet raw = workbook.GetSheet("Raw Output");
            // LastRowNum is zero-based, so 10 means eleven rows, indexes 0 to 10.
            Assert.Equal(10, raw.LastRowNum);
            Assert.Equal(101, raw.GetRow(1).GetCell(0).NumericCellValue);
            IRow totalSales = workbook.GetSheet("Aggregate Output").GetRow(4);
            Assert.Equal("Total Sales", totalSales.GetCell(0).StringCellValue);
            Assert.Equal(2340000, totalSales.GetCell(1).NumericCellValue);
            // Only the first two sheets are scanned, and any numeric cell that holds NaN or an
            // infinity fails the test.
            for (int s = 0; s < 2; s++)
                foreach (IRow row in workbook.GetSheetAt(s))
                    foreach (ICell cell in row.Where(c => c.CellType == CellType.Numeric))
                        Assert.False(double.IsNaN(cell.NumericCellValue) || double.IsInfinity(cell.NumericCellValue));
        }

        [Fact]
        public void SimulationWritesTheElasticityMatrixOfFewerThan200Vehicles()
        {
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (frmData form = new frmData())
            {
                Sample.Call(form, "BuildDataSet", Sample.File);
                Sample.Set(form, "scenarioName", GlobalPar.ScenarioName);
                Sample.Set(form, "outputPath", output + "\\");
                // Simulation is called directly, without Show or the run click, and it writes its
                // own workbook.
                Sample.Call(form, "Simulation");
            }

            HSSFWorkbook workbook;
            using (FileStream stream = File.OpenRead(Path.Combine(output, "Simulation_Output_Sample.xls")))
                workbook = new HSSFWorkbook(stream);
            ISheet sheet = workbook.GetSheet("Simulation Output");
            // A row a vehicle, each with its vehicle ID and then ten matrix columns.
            Assert.Equal(10, sheet.LastRowNum);
            Assert.Equal(110, sheet.GetRow(10).GetCell(10).NumericCellValue);
            // LastCellNum is one past the last cell index, so 21 means cells 0 to 20 in this row.
            Assert.Equal(21, sheet.GetRow(10).LastCellNum);
        }
    }
}
