/*
 * Opens the configuration dialog as the tray menu would, over a config.json written into a fresh
 * folder, and checks which tab and radio buttons it selects on load and what Save writes back.
 * ShowConfiguration installs an Answer that runs the test's inspection once the harness's watcher
 * finds the dialog open. Any other dialog, such as an error message box, gets false from that
 * Answer and is closed by the harness.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Spanreed.Tests
{
    public class ConfigureTests
    {
        /// <summary>
        /// Shows the dialog as the tray menu does and hands it to inspect once it is open.
        /// </summary>
        private static void ShowConfiguration(System.Action<ApiKeyConfigForm> inspect)
        {
            Ui.Answer = form =>
            {
                if (form is ApiKeyConfigForm config)
                {
                    inspect(config);
                    // Save may already have closed the form during inspect, so only a form still
                    // shown is closed, which lets ShowConfiguration return without touching a
                    // disposed form.
                    if (!config.IsDisposed && config.Visible)
                    {
                        config.Close();
                    }
                    // True tells the harness the dialog is handled, so it does not close it a
                    // second time.
                    return true;
                }
                return false;
            };
            Ui.OnSta(ApiKeyConfigForm.ShowConfiguration);
        }

        [Fact]
        public void SavingTheExternalTabWritesItsSettingsAndKeepsTheRest()
        {
            // UseLocalApi and a custom ApiUrl start set. The assertions then show that saving the
            // external tab turns local off and leaves the default transcription URL in ApiUrl,
            // while the hot keys and microphone index stay as written.
            string path = Ui.WriteConfig(Ui.NewConfigHome(), new Form1.AppConfig
            {
                ApiUrl = "http://127.0.0.1:9/elsewhere",
                UseLocalApi = true,
                Hotkeys = new Form1.HotkeysConfig { StartStop = new Form1.HotkeyConfig { Modifier = "Shift", Key = "F9" } },
                SelectedMicrophoneIndex = 3
            });

            ShowConfiguration(form =>
            {
                // Index 2 is the external tab, whose fields are filled below before Save is
                // clicked.
                Ui.Get<TabControl>(form, "tabControl").SelectedIndex = 2;
                Ui.Get<TextBox>(form, "txtExternalApiUrl").Text = "http://127.0.0.1:8001";
                Ui.Get<TextBox>(form, "txtExternalApiUsername").Text = "ann";
                Ui.Get<TextBox>(form, "txtExternalApiPassword").Text = "secret";
                Ui.Get<RadioButton>(form, "rbExternalSmall").Checked = true;
                form.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });

            JObject saved = JObject.Parse(File.ReadAllText(path));
            Assert.True((bool)saved["UseExternalApi"]);
            Assert.False((bool)saved["UseLocalApi"]);
            Assert.Equal("small", (string)saved["ModelSize"]);
            Assert.Equal("http://127.0.0.1:8001", (string)saved["ExternalApiUrl"]);
            Assert.Equal("ann", (string)saved["ExternalApiUsername"]);
            Assert.Equal("secret", (string)saved["ExternalApiPassword"]);
            Assert.Equal("https://api.openai.com/v1/audio/transcriptions", (string)saved["ApiUrl"]);
            Assert.Equal("F9", (string)saved["Hotkeys"]["StartStop"]["Key"]);
            Assert.Equal(3, (int)saved["SelectedMicrophoneIndex"]);
        }

        [Fact]
        public void BothFlagsSelectExternalAndAnUnknownSizeSelectsLarge()
        {
            // With both flags set, the test expects the external tab (index 2) to win, and the
            // unknown size "huge" to select the Large button on both the local and the external
            // tab.
            Ui.WriteConfig(Ui.NewConfigHome(), new Form1.AppConfig { UseLocalApi = true, UseExternalApi = true, ModelSize = "huge" });
            int tab = -1;
            bool large = false, externalLarge = false;

            ShowConfiguration(form =>
            {
                tab = Ui.Get<TabControl>(form, "tabControl").SelectedIndex;
                large = Ui.Get<RadioButton>(form, "rbLarge").Checked;
                externalLarge = Ui.Get<RadioButton>(form, "rbExternalLarge").Checked;
            });

            Assert.Equal(2, tab);
            Assert.True(large && externalLarge);
        }

        [Fact]
        public void AFileThatDoesNotParseShowsTheErrorAndTheDefaults()
        {
            string folder = Ui.NewConfigHome();
            Directory.CreateDirectory(folder);
            // Unparsable JSON must produce an error dialog, recorded by the harness, yet still let
            // the form open on tab 1 with the default local URL.
            File.WriteAllText(Path.Combine(folder, "config.json"), "{ not json");
            int tab = -1;
            string url = null;

            ShowConfiguration(form =>
            {
                tab = Ui.Get<TabControl>(form, "tabControl").SelectedIndex;
                url = Ui.Get<TextBox>(form, "txtLocalApiUrl").Text;
            });

            Assert.Contains(Ui.Dialogs, d => d.StartsWith("Error: Error loading configuration"));
            Assert.Equal(1, tab);
            Assert.Equal("http://localhost:8000", url);
        }
    }
}
