/*
 * Opens the about box on the harness's UI thread twice, without and then with a spanreed-icon.ico
 * beside the test assembly, and checks its texts, its control count and where its close button
 * lies.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Spanreed.Tests
{
    public class AboutTests
    {
        [Fact]
        public void AboutShowsTheNameVersionBothLinksAndTheCloseButtonAlsoWithTheIcon()
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spanreed-icon.ico");
            try
            {
                foreach (bool withIcon in new[] { false, true })
                {
                    if (withIcon)
                    {
                        using (var bitmap = new Bitmap(64, 64))
                        using (var file = File.Create(iconPath))
                        {
                            Icon.FromHandle(bitmap.GetHicon()).Save(file);
                        }
                    }
                    Ui.NewConfigHome();
                    string[] texts = null;
                    Rectangle client = Rectangle.Empty, close = Rectangle.Empty;
                    Ui.Answer = form =>
                    {
                        texts = form.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                        client = form.ClientRectangle;
                        close = form.Controls.OfType<Button>().Single().Bounds;
                        // Returning false leaves the closing to the harness's watcher, which lets
                        // ShowAbout return.
                        return false;
                    };

                    Ui.OnSta(AboutForm.ShowAbout);

                    // The message part is empty because the about box has no msgbox_text field, so
                    // only the caption precedes the colon.
                    Assert.Contains("About Spanreed: ", Ui.Dialogs);
                    Assert.Contains("Spanreed", texts);
                    Assert.Contains("Version 2.0", texts);
                    Assert.Contains("Visit Website", texts);
                    Assert.Contains("Contact Support: support@appmaker.example", texts);
                    // The icon adds exactly one control: 7 without it, 8 with it.
                    Assert.Equal(withIcon ? 8 : 7, texts.Length);
                    Assert.True(client.Contains(close), $"Close at {close} outside {client}");
                }
            }
            finally
            {
                // This runs even when an assertion fails, so later tests do not start with the
                // icon present.
                File.Delete(iconPath);
            }
        }
    }
}
