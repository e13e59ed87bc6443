/*
 * Edits transcription settings kept in a JSON file under the user's roaming application data
 * folder, reading and writing it with Json.NET. The constructor builds three tabs: an OpenAI key,
 * a local server URL with its own model size group, and an external server URL with credentials
 * and a second model size group. LoadConfiguration then fills them from the file, or SetDefaults
 * fills them when that fails. The selected tab records which back end is in use: Save maps index 1
 * to UseLocalApi and index 2 to UseExternalApi. SaveConfiguration merges only the API and model
 * fields into the config already on disk, so other settings such as hotkeys survive.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Spanreed
{
    public class ApiKeyConfigForm : Form
    {
        /// <summary>
        /// Full path of the settings file, fixed in the constructor before any load, save or Open
        /// Config click reads it.
        /// </summary>
        private readonly string configPath;
        /// <summary>
        /// Model choices for the local tab; they sit in their own group box, so they form a radio
        /// group separate from the external ones and each group keeps its own checked button.
        /// </summary>
        private System.Windows.Forms.RadioButton rbLarge;
        private System.Windows.Forms.RadioButton rbMedium;
        private System.Windows.Forms.RadioButton rbSmall;
        private System.Windows.Forms.RadioButton rbTiny;
        /// <summary>
        /// Model choices for the external tab, an independent radio group inside
        /// gbExternalModelSize.
        /// </summary>
        private System.Windows.Forms.RadioButton rbExternalLarge;
        private System.Windows.Forms.RadioButton rbExternalMedium;
        private System.Windows.Forms.RadioButton rbExternalSmall;
        private System.Windows.Forms.RadioButton rbExternalTiny;
        private System.Windows.Forms.TextBox txtApiKey;
        private System.Windows.Forms.TextBox txtLocalApiUrl;
        private System.Windows.Forms.TextBox txtExternalApiUrl;
        private System.Windows.Forms.TextBox txtExternalApiUsername;
        private System.Windows.Forms.TextBox txtExternalApiPassword;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabOpenAI;
        private System.Windows.Forms.TabPage tabSpeaches;
        private System.Windows.Forms.TabPage tabExternal;
        /// <summary>
        /// Nothing in this class assigns it, so the null check in Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ApiKeyConfigForm()
        {
            InitializeComponent();
            // This must be set before InitializeCustomComponents and LoadConfiguration, because
            // the Open Config handler and the loader both read it.
            configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PririVex", "Spanreed", "config.json");
            InitializeCustomComponents();
            // Fills the controls as soon as they exist; until this runs, no model radio button is
            // checked.
            LoadConfiguration();
        }

        private void InitializeCustomComponents()
        {
            // Set form properties
            this.Text = "Configuration";
            // Size includes the window frame and replaces the client size set by
            // InitializeComponent.
            this.Size = new Size(450, 450);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            tabControl = new TabControl
            {
                Location = new Point(10, 10),
                Size = new Size(415, 360),
                Dock = DockStyle.None
            };

            tabOpenAI = new TabPage
            {
                Text = "OpenAI API",
                Padding = new Padding(15)
            };

            tabSpeaches = new TabPage
            {
                Text = "Speaches (Local)",
                Padding = new Padding(15)
            };

            tabExternal = new TabPage
            {
                Text = "External API",
                Padding = new Padding(15)
            };

            tabControl.Controls.Add(tabOpenAI);
            tabControl.Controls.Add(tabSpeaches);
            tabControl.Controls.Add(tabExternal);
            
            // Default to Speaches tab (index 1)
            tabControl.SelectedIndex = 1;

            // OpenAI Tab Controls
            Label lblApiKey = new Label
            {
                Text = "OpenAI API Key:",
                Location = new Point(10, 20),
                AutoSize = true
            };

            // PasswordChar only changes what is drawn; Text holds the real key, and
            // SaveConfiguration writes it to the JSON file as it is.
            txtApiKey = new TextBox
            {
                Location = new Point(10, 45),
                Size = new Size(370, 22),
                PasswordChar = '*'
            };

            Label lblOpenAIDescription = new Label
            {
                Text = "Used for cloud transcription via OpenAI's Whisper service.",
                Location = new Point(10, 75),
                AutoSize = true,
                ForeColor = Color.Gray
            };

            tabOpenAI.Controls.Add(lblApiKey);
            tabOpenAI.Controls.Add(txtApiKey);
            tabOpenAI.Controls.Add(lblOpenAIDescription);

            // Speaches Tab Controls
            Label lblLocalApiUrl = new Label
            {
                Text = "Speaches API URL:",
                Location = new Point(10, 20),
                AutoSize = true
            };

            txtLocalApiUrl = new TextBox
            {
                Location = new Point(10, 45),
                Size = new Size(370, 22),
                Text = "http://localhost:8000"
            };

            Label lblSpeachesDescription = new Label
            {
                Text = "URL for local Speaches API (usually http://localhost:8000)",
                Location = new Point(10, 75),
                AutoSize = true,
                ForeColor = Color.Gray
            };

            // Group box for the local tab's model size, 130 pixels tall to hold four buttons
            // spaced 25 pixels apart.
            GroupBox gbSpeachesModelSize = new GroupBox
            {
                Text = "Model Size",
                Location = new Point(10, 105),
                Size = new Size(370, 130)
            };

            rbLarge = new RadioButton
            {
                Text = "Large (Best quality, slower) [3.3GB VRAM]",
                Location = new Point(15, 25),
                AutoSize = true
            };

            rbMedium = new RadioButton
            {
                Text = "Medium (Good quality, balanced) [1.9GB VRAM]",
                Location = new Point(15, 50),
                AutoSize = true
            };

            rbSmall = new RadioButton
            {
                Text = "Small (Faster, lower quality) [0.8GB VRAM]",
                Location = new Point(15, 75),
                AutoSize = true
            };

            rbTiny = new RadioButton
            {
                Text = "Tiny (Fastest, lowest quality) [0.4GB VRAM]",
                Location = new Point(15, 100),
                AutoSize = true
            };

            gbSpeachesModelSize.Controls.Add(rbLarge);
            gbSpeachesModelSize.Controls.Add(rbMedium);
            gbSpeachesModelSize.Controls.Add(rbSmall);
            gbSpeachesModelSize.Controls.Add(rbTiny);

            tabSpeaches.Controls.Add(lblLocalApiUrl);
            tabSpeaches.Controls.Add(txtLocalApiUrl);
            tabSpeaches.Controls.Add(lblSpeachesDescription);
            tabSpeaches.Controls.Add(gbSpeachesModelSize);

            // Open Config Button
            Button btnOpenConfig = new Button
            {
                Text = "Open Config",
                Location = new Point(230, 380),
                Size = new Size(90, 30)
            };
            // Opens the raw JSON in Notepad only when the file exists; edits made there are not
            // reloaded into this dialog until it is opened again.
            btnOpenConfig.Click += (s, e) =>
            {
                try
                {
                    if (File.Exists(configPath))
                    {
                        System.Diagnostics.Process.Start("notepad.exe", configPath);
                    }
                    else
                    {
                        MessageBox.Show("Configuration file does not exist yet.", "File Not Found",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error opening configuration file: {ex.Message}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // Save Button
            Button btnSave = new Button
            {
                Text = "Save",
                Location = new Point(335, 380),
                Size = new Size(90, 30)
            };
            // Reads txtExternalApiUrl and the other external fields when clicked, so it can use
            // controls created further down this method. Index 0 leaves both flags false, which
            // stores the OpenAI choice.
            btnSave.Click += (s, e) =>
            {
                bool useLocalApi = tabControl.SelectedIndex == 1;  // Speaches tab
                bool useExternalApi = tabControl.SelectedIndex == 2;  // External tab
                SaveConfiguration(txtApiKey.Text, txtLocalApiUrl.Text, useLocalApi,
                    txtExternalApiUrl.Text, txtExternalApiUsername.Text, txtExternalApiPassword.Text, useExternalApi);
                // SaveConfiguration reports its own errors, so the dialog still closes with OK
                // after a failed save; setting DialogResult before Close is what ShowDialog
                // returns.
                DialogResult = DialogResult.OK;
                Close();
            };

            // External API Tab Controls
            Label lblExternalApiUrl = new Label
            {
                Text = "External API URL:",
                Location = new Point(10, 20),
                AutoSize = true
            };

            txtExternalApiUrl = new TextBox
            {
                Location = new Point(10, 45),
                Size = new Size(370, 22),
                Text = "https://transcribe.example:58911"
            };

            Label lblExternalApiUsername = new Label
            {
                Text = "Username:",
                Location = new Point(10, 75),
                AutoSize = true
            };

            txtExternalApiUsername = new TextBox
            {
                Location = new Point(10, 100),
                Size = new Size(180, 22),
                Text = "guestuser"
            };

            Label lblExternalApiPassword = new Label
            {
                Text = "Password:",
                Location = new Point(200, 75),
                AutoSize = true
            };

            txtExternalApiPassword = new TextBox
            {
                Location = new Point(200, 100),
                Size = new Size(180, 22),
                PasswordChar = '*'
            };

            // Group box for the external tab's model size, placed lower than the local group to
            // make room for the credential fields.
            GroupBox gbExternalModelSize = new GroupBox
            {
                Text = "Model Size",
                Location = new Point(10, 135),
                Size = new Size(370, 130)
            };

            rbExternalLarge = new RadioButton
            {
                Text = "Large (Best quality, slower) [3.3GB VRAM]",
                Location = new Point(15, 25),
                AutoSize = true
            };

            rbExternalMedium = new RadioButton
            {
                Text = "Medium (Good quality, balanced) [1.9GB VRAM]",
                Location = new Point(15, 50),
                AutoSize = true
            };

            rbExternalSmall = new RadioButton
            {
                Text = "Small (Faster, lower quality) [0.8GB VRAM]",
                Location = new Point(15, 75),
                AutoSize = true
            };

            rbExternalTiny = new RadioButton
            {
                Text = "Tiny (Fastest, lowest quality) [0.4GB VRAM]",
                Location = new Point(15, 100),
                AutoSize = true
            };

            gbExternalModelSize.Controls.Add(rbExternalLarge);
            gbExternalModelSize.Controls.Add(rbExternalMedium);
            gbExternalModelSize.Controls.Add(rbExternalSmall);
            gbExternalModelSize.Controls.Add(rbExternalTiny);

            tabExternal.Controls.Add(lblExternalApiUrl);
            tabExternal.Controls.Add(txtExternalApiUrl);
            tabExternal.Controls.Add(lblExternalApiUsername);
            tabExternal.Controls.Add(txtExternalApiUsername);
            tabExternal.Controls.Add(lblExternalApiPassword);
            tabExternal.Controls.Add(txtExternalApiPassword);
            tabExternal.Controls.Add(gbExternalModelSize);

            // Add controls to form
            this.Controls.Add(tabControl);
            this.Controls.Add(btnOpenConfig);
            this.Controls.Add(btnSave);
        }

        /// <summary>
        /// Copies each stored text value into its box with a fallback for a missing value, picks
        /// the tab from the two flags, and checks the matching model button in both groups. A
        /// missing file, a null result or any exception falls back to SetDefaults, the last after
        /// an error dialog.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                if (File.Exists(configPath))
                {
                    string json = File.ReadAllText(configPath);
                    // A JSON document that is the literal null deserializes to null and takes the
                    // SetDefaults branch below.
                    var config = JsonConvert.DeserializeObject<Form1.AppConfig>(json);
                    if (config != null)
                    {
                        txtApiKey.Text = config.ApiKey ?? "";
                        txtLocalApiUrl.Text = config.LocalApiUrl ?? "http://localhost:8000";
                        txtExternalApiUrl.Text = config.ExternalApiUrl ?? "https://transcribe.example:58911";
                        txtExternalApiUsername.Text = config.ExternalApiUsername ?? "guestuser";
                        txtExternalApiPassword.Text = config.ExternalApiPassword ?? "";

                        // UseExternalApi takes priority when both flags are true; Save never
                        // stores both, since a single tab index sets at most one.
                        if (config.UseExternalApi)
                        {
                            tabControl.SelectedIndex = 2;  // External tab
                        }
                        else if (config.UseLocalApi)
                        {
                            tabControl.SelectedIndex = 1;  // Speaches tab
                        }
                        else
                        {
                            tabControl.SelectedIndex = 0;  // OpenAI tab
                        }

                        // Matching ignores case, so "Medium" checks both medium buttons; null or
                        // any unknown value falls to default and checks Large, so each group
                        // always ends with one button checked.
                        switch (config.ModelSize?.ToLower())
                        {
                            case "large":
                                rbLarge.Checked = true;
                                rbExternalLarge.Checked = true;
                                break;
                            case "medium":
                                rbMedium.Checked = true;
                                rbExternalMedium.Checked = true;
                                break;
                            case "small":
                                rbSmall.Checked = true;
                                rbExternalSmall.Checked = true;
                                break;
                            case "tiny":
                                rbTiny.Checked = true;
                                rbExternalTiny.Checked = true;
                                break;
                            default:
                                rbLarge.Checked = true;
                                rbExternalLarge.Checked = true;
                                break;
                        }
                    }
                    else
                    {
                        SetDefaults();
                    }
                }
                else
                {
                    SetDefaults();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading configuration: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetDefaults();
            }
        }

        /// <summary>
        /// Uses the same fallback values LoadConfiguration applies to missing fields, plus the
        /// local tab and Large in both groups. It only writes controls; nothing reaches the file
        /// until Save is pressed.
        /// </summary>
        private void SetDefaults()
        {
            txtApiKey.Text = "";
            txtLocalApiUrl.Text = "http://localhost:8000";
            txtExternalApiUrl.Text = "https://transcribe.example:58911";
            txtExternalApiUsername.Text = "guestuser";
            txtExternalApiPassword.Text = "";
            tabControl.SelectedIndex = 1;  // Default to Speaches tab
            rbLarge.Checked = true;
            rbExternalLarge.Checked = true;
        }

        /// <summary>
        /// The two flags come from the tab index, and the model size comes from the radio group of
        /// the active tab. The file is read again at save time rather than reusing what
        /// LoadConfiguration read, so settings written elsewhere since the dialog opened are kept.
        /// </summary>
        private void SaveConfiguration(string apiKey, string localApiUrl, bool useLocalApi,
            string externalApiUrl, string externalApiUsername, string externalApiPassword, bool useExternalApi)
        {
            try
            {
                // Validate model size from the appropriate group box
                string validatedModelSize;
                // Only the external tab reads the external group; the local and OpenAI tabs both
                // take the local group's choice. For example, with the external tab active and
                // Small checked there, "small" is saved; if no button is checked, the chain ends
                // at "large".
                if (useExternalApi)
                {
                    validatedModelSize = rbExternalLarge.Checked ? "large" :
                                        rbExternalMedium.Checked ? "medium" :
                                        rbExternalSmall.Checked ? "small" :
                                        rbExternalTiny.Checked ? "tiny" :
                                        "large";
                }
                else
                {
                    validatedModelSize = rbLarge.Checked ? "large" :
                                        rbMedium.Checked ? "medium" :
                                        rbSmall.Checked ? "small" :
                                        rbTiny.Checked ? "tiny" :
                                        "large";
                }

                // Always preserve and load existing config to maintain hotkeys
                Form1.AppConfig config = null;
                // A file that exists but cannot be read or parsed counts as missing: the inner
                // catch clears config, and a new object with default hotkeys then overwrites the
                // file, dropping anything else it held.
                if (File.Exists(configPath))
                {
                    try
                    {
                        string existingJson = File.ReadAllText(configPath);
                        config = JsonConvert.DeserializeObject<Form1.AppConfig>(existingJson);
                    }
                    catch
                    {
                        config = null;
                    }
                }

                // Create a new config with default hotkeys if none could be loaded
                if (config == null)
                {
                    // Only the hotkeys and the microphone index are set explicitly; every other
                    // AppConfig member keeps the default from that class.
                    config = new Form1.AppConfig
                    {
                        Hotkeys = new Form1.HotkeysConfig
                        {
                            StartStop = new Form1.HotkeyConfig { Modifier = "Control", Key = "Space" },
                            Discard = new Form1.HotkeyConfig { Modifier = "Control+Alt", Key = "Space" },
                            Exit = new Form1.HotkeyConfig { Modifier = "Control+Alt", Key = "Escape" }
                        },
                        SelectedMicrophoneIndex = -1
                    };
                }

                // Update only the API-related and model fields
                config.ApiKey = apiKey;
                // ApiUrl is reset to the fixed OpenAI transcription endpoint on every save,
                // whatever the file held before.
                config.ApiUrl = "https://api.openai.com/v1/audio/transcriptions";
                config.LocalApiUrl = localApiUrl;
                config.UseLocalApi = useLocalApi;
                config.ModelSize = validatedModelSize;
                config.ExternalApiUrl = externalApiUrl;
                config.ExternalApiUsername = externalApiUsername;
                config.ExternalApiPassword = externalApiPassword;
                config.UseExternalApi = useExternalApi;

                // Directory.CreateDirectory makes the whole folder chain, so the first save works
                // on a machine where the application data subfolders do not exist yet.
                string directory = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Rewrites the whole file as indented JSON; a failure here or anywhere above is
                // only shown in a message box, and the caller is not told that the save failed.
                File.WriteAllText(configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a new dialog, shows it modally and disposes it; the dialog's result is not passed
        /// back to the caller.
        /// </summary>
        public static void ShowConfiguration()
        {
            using (ApiKeyConfigForm form = new ApiKeyConfigForm())
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Runs when the form is first shown, after the constructor has already loaded once; this
        /// second pass reads the file again and overwrites whatever the controls held in between.
        /// </summary>
        private void ApiKeyConfigForm_Load(object sender, EventArgs e)
        {
            LoadConfiguration();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Sets scaling, the name and the Load hookup; its ClientSize and Text are replaced by
        /// InitializeCustomComponents.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ApiKeyConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 150);
            this.Name = "ApiKeyConfigForm";
            this.Text = "API Key Configuration";
            this.Load += new System.EventHandler(this.ApiKeyConfigForm_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
