using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Spanreed.Tests
{
    public class AboutTests
    {
        [Fact]
        public void AboutShowsTheNameVersionAndBothLinks()
        {
            Ui.NewConfigHome();
            string[] texts = null;
            Ui.Answer = form =>
            {
                texts = form.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                return false;
            };

            Ui.OnSta(AboutForm.ShowAbout);

            Assert.Contains("About Spanreed: ", Ui.Dialogs);
            Assert.Contains("Spanreed", texts);
            Assert.Contains("Version 2.0", texts);
            Assert.Contains("Visit Website", texts);
            Assert.Contains("Contact Support: support@appmaker.example", texts);
        }
    }
}
