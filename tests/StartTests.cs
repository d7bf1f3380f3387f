/*
 * Opens and shows a new main form and checks its start state: the title, the output directory text
 * of its one label, and the disabled picture.
 */
using System.Linq;
using System.Windows.Forms;
using ClientUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [Collection("Sample")]
    public class StartTests
    {
        [Fact]
        public void MainWindowShowsTitleOutputDirectoryAndDisabledCar()
        {
            using (frmData form = new frmData())
            {
                form.Show();
                Assert.Equal("ClientUI - 1.0.0", form.Text);
                // Controls holds only top-level controls, and Single fails the test if there is no
                // label there or more than one.
                Assert.Equal("Output directory: Output", form.Controls.OfType<Label>().Single().Text);
                Assert.False(form.Controls.OfType<PictureBox>().Single().Enabled);
            }
        }
    }
}
