/*
 * Runs as a hidden tray application that records the microphone between presses of a global
 * hotkey, sends the recording to one of three transcription endpoints, and pastes the returned
 * text into the focused window through the clipboard and a Ctrl+V keystroke. The constructor loads
 * a JSON config, opens the capture device, pre-builds a pool of animated tray icons and registers
 * three hotkeys. From then on, WndProc routes WM_HOTKEY messages to HandleHotkey or
 * DiscardRecording. The recording path shares state through isRecording, isRecordingProcessed, the
 * waveWriter that WaveIn_DataAvailable writes into, and currentRecordLength. Each transcription is
 * placed at the top of a history log whose first line keeps a running total of recorded seconds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Lame;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Media;

namespace Spanreed
{
    /// <summary>
    /// The window exists to own a handle that receives hotkey messages and to marshal work onto the
    /// UI thread. The constructor makes it transparent, minimised and hidden, CreateParams gives it
    /// the tool-window style, and OnMove pins it to the bottom-left corner of the screen.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Capture device. InitializeAudio and ChangeMicrophone replace it as a whole, and each
        /// attaches WaveIn_DataAvailable to the new instance. It is created stopped; StartRecording
        /// starts it.
        /// </summary>
        private WaveInEvent waveIn;
        /// <summary>
        /// Non-null only while a recording is being captured. StartRecording sets it. Stop,
        /// discard, cleanup and microphone change each set the field to null before disposing the
        /// old writer, so the data callback, which copies the field into a local first, stops
        /// receiving it before the file is closed.
        /// </summary>
        private WaveFileWriter waveWriter;
        /// <summary>
        /// Set by StartRecording to a fresh temp file; DiscardRecording deletes this path.
        /// StopRecording instead uses the writer's own Filename.
        /// </summary>
        private string tempWavPath;
        /// <summary>
        /// The file whose length AppendToLog records in the history. StopRecording sets it before
        /// transcribing: to the MP3 when one was produced, otherwise to the WAV.
        /// </summary>
        private string lastRecordingPath;
        /// <summary>
        /// Read from config at load and again by ReloadConfiguration before each remote upload.
        /// </summary>
        private string apiKey;
        private string apiUrl;
        /// <summary>
        /// Shared by the local and remote uploads. ReloadConfiguration rewrites its Authorization
        /// header before each of those two uploads; the external upload builds its own client
        /// instead.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Each ID is passed to RegisterHotKey and compared with the WParam of WM_HOTKEY in
        /// WndProc, so the three values must stay distinct.
        /// </summary>
        private const int HOTKEY_ID = 1;
        private const int DISCARD_HOTKEY_ID = 2;
        private const int ESCAPE_HOTKEY_ID = 3;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private Icon passiveIcon;
        /// <summary>
        /// OnMove keeps the form this many pixels above the bottom edge of the primary screen.
        /// </summary>
        private const int FORM_HEIGHT = 1;
        private readonly string logFilePath;
        /// <summary>
        /// Every configuration read and write goes through this path. Recording-time settings are
        /// re-read from the file rather than cached, so edits made in the configuration dialog
        /// apply to the next recording.
        /// </summary>
        private readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririVex", "Spanreed", "config.json");
        private Timer animationTimer;
        private float animationPhase = 0f;
        private const float ANIMATION_SPEED = 0.05f;
        private WaveFormWindow waveFormWindow;
        private Icon currentRecordingIcon;
        /// <summary>
        /// CreateIconPool spreads one full turn of the gradient over this many frames. At the 16 ms
        /// timer interval, 200 frames take about 3.2 seconds per rotation.
        /// </summary>
        private const int ICON_POOL_SIZE = 200; // Number of icons in the animation loop
        /// <summary>
        /// Toggled from the tray's Active item. WndProc ignores WM_HOTKEY while this is false, on
        /// top of the hotkeys being unregistered.
        /// </summary>
        private bool hotkeysEnabled = true;
        private HotkeysConfig hotkeyConfig;
        /// <summary>
        /// When true, StopRecording still closes the WAV file and plays the success animation but
        /// skips conversion and upload.
        /// </summary>
        private bool disableTranscription = false;
        /// <summary>
        /// Elapsed recording time in milliseconds, estimated by adding one buffer length per data
        /// callback rather than by counting bytes. Stop and discard reset it to zero.
        /// </summary>
        private int currentRecordLength = 0;
        /// <summary>
        /// Serves both as the device buffer length and as the per-callback increment of
        /// currentRecordLength, so the length counter assumes each DataAvailable delivers one full
        /// buffer.
        /// </summary>
        private static int RECORD_BUFFER_SIZE_MS = 30;
        /// <summary>
        /// At 30 ms per callback, the limit is reached after 20,000 callbacks.
        /// </summary>
        private static int MAX_RECORD_DURATION_MS = 600000; // 10 minutes
        /// <summary>
        /// Set by the data callback when the length limit is hit. StopRecording clears it after an
        /// extra device stop.
        /// </summary>
        private bool forceStop = false;
        /// <summary>
        /// While true, the temp WAV and MP3 are left on disk after transcription, and MP3
        /// conversion happens even for the local backend.
        /// </summary>
        private bool keepRecordFiles = true;
        /// <summary>
        /// Peak absolute sample of the latest buffer, on a 0 to 1 scale, forwarded to the waveform
        /// window.
        /// </summary>
        private float lastPeakLevel = 0f;
        /// <summary>
        /// isRecording is true from the start hotkey until StopRecording or DiscardRecording
        /// finishes. isRecordingProcessed is true only between the stop or discard hotkey and the
        /// end of StopRecording or DiscardRecording.
        /// </summary>
        private bool isRecording = false;
        /// <summary>
        /// HandleHotkey returns at once while this is set, so start/stop presses during an upload
        /// or a discard are ignored.
        /// </summary>
        private bool isRecordingProcessed = false;
        /// <summary>
        /// -1 means the system default device, in which case DeviceNumber is left unset. Otherwise
        /// it is an index from 0 to WaveIn.DeviceCount - 1.
        /// </summary>
        private int currentMicrophoneIndex = -1;
        /// <summary>
        /// Saved to config next to the index so the device can be found again by name if device
        /// indices shift between runs.
        /// </summary>
        private string currentMicrophoneName = "";
        private bool isShowingSuccessAnimation = false;
        /// <summary>
        /// Filled once in the constructor. The icons are kept for the life of the form and reused
        /// on every animation tick.
        /// </summary>
        private List<Icon> iconPool = new List<Icon>();
        /// <summary>
        /// Frame counter for GetNextIcon; it wraps at 3000.
        /// </summary>
        private int animationPhaseIndex = 0;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Modifier is a plus-separated list such as "Control+Alt". Key is a Keys enum name.
        /// ParseHotkeyConfig turns the pair into RegisterHotKey arguments.
        /// </summary>
        public class HotkeyConfig
        {
            public string Modifier { get; set; }
            public string Key { get; set; }
        }

        public class HotkeysConfig
        {
            public HotkeyConfig StartStop { get; set; }
            public HotkeyConfig Discard { get; set; }
            public HotkeyConfig Exit { get; set; }
        }

        /// <summary>
        /// Shape of config.json. Three backends are selected by flags: UseLocalApi, UseExternalApi,
        /// or neither, which means the remote API with a bearer key. Both LoadConfiguration and
        /// StopRecording test UseLocalApi first, so it wins when both flags are set.
        /// </summary>
        public class AppConfig
        {
            public string ApiKey { get; set; }
            public string ApiUrl { get; set; }
            public bool UseLocalApi { get; set; }
            public string LocalApiUrl { get; set; }
            public HotkeysConfig Hotkeys { get; set; }
            public bool UseExternalApi { get; set; }
            public string ExternalApiUrl { get; set; }
            public string ExternalApiUsername { get; set; }
            public string ExternalApiPassword { get; set; }
            /// <summary>
            /// Mapped to a model identifier by the local and external upload methods. Unrecognised
            /// values and null both fall back to the large model.
            /// </summary>
            public string ModelSize { get; set; } = "large";
            /// <summary>
            /// -1 selects the default device. LoadMicrophoneFromConfig consults this only when the
            /// saved name cannot be found.
            /// </summary>
            public int SelectedMicrophoneIndex { get; set; } = -1;
            public string SelectedMicrophoneName { get; set; } = "";
            public int SelectedApiTab { get; set; } = 1;
        }

        /// <summary>
        /// Order matters. LoadConfiguration must run before InitializeAudio, which reads the
        /// microphone from the config file, and before RegisterGlobalHotKey, which needs
        /// hotkeyConfig. CreateCustomIcons must run before InitializeTrayIcon, which shows
        /// passiveIcon, and CreateIconPool must run before the animation timer can tick.
        /// </summary>
        public Form1()
        {
            try
            {
                ShowInTaskbar = false;
                Opacity = 0;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Minimized;

                // InitializeComponent runs after the four visibility assignments above, so the
                // property values it sets are the ones that apply.
                InitializeComponent();
                CreateCustomIcons();

                LoadConfiguration();
                InitializeAudio();

                logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririVex", "Spanreed", "transcription_log.txt");
                
                httpClient = new HttpClient();
                // The bearer header is set only for a non-empty key. ReloadConfiguration later
                // sets or clears it per backend before each local or remote upload.
                if (!string.IsNullOrEmpty(apiKey))
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                }

                CreateIconPool(); // Pre-generate icons
                InitializeTrayIcon();
                InitializeAnimation();
                // Reading Handle inside RegisterGlobalHotKey creates the window handle if it does
                // not exist yet; WM_HOTKEY is then delivered to this form.
                RegisterGlobalHotKey();

                this.Hide();
            }
            catch (Exception ex)
            {
                // The full stack trace is shown because the tray icon may not exist yet to report
                // the error another way. After Cleanup releases whatever was created, the
                // exception is rethrown so the form is never returned half-built.
                MessageBox.Show($"Error initializing application: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Critical Initialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// Called from OnFormClosing and from a failed constructor, so every field it touches may
        /// still be null. Capture is stopped first so no new data callbacks start. The writer is
        /// then detached and disposed after a short wait. Any exception ends the rest of the
        /// teardown and is only logged.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                UnregisterHotKeys();

                if (waveIn != null)
                {
                    try
                    {
                        waveIn.StopRecording();
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error stopping recording during cleanup: {ex.Message}");
                    }
                }

                var tempWriter = waveWriter;
                waveWriter = null;
                if (tempWriter != null)
                {
                    // The 50 ms pause gives a data callback already holding its local copy of the
                    // writer time to finish writing before the file is closed.
                    System.Threading.Thread.Sleep(50);
                    tempWriter.Dispose();
                }

                DisposeResource(animationTimer);
                DisposeResource(trayIcon);
                DisposeResource(passiveIcon);
                DisposeResource(httpClient);
                DisposeResource(waveIn);
                
                if (currentRecordingIcon != null)
                {
                    currentRecordingIcon.Dispose();
                    currentRecordingIcon = null;
                }
                
                if (waveFormWindow != null && !waveFormWindow.IsDisposed)
                {
                    waveFormWindow.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogError($"Error during cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Skips null so Cleanup can pass fields that were never assigned.
        /// </summary>
        private void DisposeResource<T>(T resource) where T : IDisposable
        {
            if (resource != null)
                resource.Dispose();
        }

        /// <summary>
        /// Builds the tray menu, top to bottom: the Active toggle, the microphone submenu, Show
        /// History, Configure, About and Exit, with separators between groups.
        /// </summary>
        private void InitializeTrayIcon()
        {
            trayIcon = new NotifyIcon
            {
                Icon = passiveIcon,
                Visible = true,
                Text = "Spanreed"
            };

            trayMenu = new ContextMenuStrip();

            // Add Enable/Disable Spanreed toggle first
            var enableDisableItem = new ToolStripMenuItem("Active", null, (s, e) =>
            {
                // Disabling also unregisters the hotkeys, which frees the key combinations for
                // other programs. Re-enabling registers them again from the hotkeyConfig loaded at
                // startup.
                hotkeysEnabled = !hotkeysEnabled;
                ((ToolStripMenuItem)s).Checked = hotkeysEnabled;
                
                if (hotkeysEnabled)
                {
                    RegisterGlobalHotKey();
                    trayIcon.Icon = passiveIcon;
                }
                else
                {
                    UnregisterHotKeys();
                    // A new disabled icon is drawn on every toggle to off.
                    trayIcon.Icon = CreateDisabledIcon();
                }
            })
            {
                Checked = true
            };
            trayMenu.Items.Add(enableDisableItem);
            trayMenu.Items.Add(new ToolStripSeparator());

            // Microphone submenu
            ToolStripMenuItem microphoneMenu = new ToolStripMenuItem("Select Microphone");
            // The submenu lists the capture devices present when the tray icon is built.
            UpdateMicrophoneMenu(microphoneMenu);
            trayMenu.Items.Add(microphoneMenu);
            
            // Add separator before utilities
            trayMenu.Items.Add(new ToolStripSeparator());

            // Add Show History first
            trayMenu.Items.Add("Show History", null, (s, e) =>
            {
                if (System.IO.File.Exists(logFilePath))
                {
                    // The history is the same file that AppendToLog and LogError write, so logged
                    // error lines appear there too.
                    Process.Start("notepad.exe", logFilePath);
                }
                else
                {
                    MessageBox.Show("No transcription history exists yet.", "Transcription History", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });

            // Add separator after history
            trayMenu.Items.Add(new ToolStripSeparator());

            // Add Configure
            trayMenu.Items.Add("Configure", null, (s, e) => 
            {
                // Settings that StopRecording reads from the file take effect on the next
                // recording. Hotkeys stay as they were registered at startup.
                ApiKeyConfigForm.ShowConfiguration();
            });

            // Add About after Configure
            trayMenu.Items.Add("About", null, (s, e) => 
            {
                AboutForm.ShowAbout();
            });

            // Separator and exit option
            trayMenu.Items.Add(new ToolStripSeparator());
            // Environment.Exit ends the process without running OnFormClosing, so the tray icon is
            // hidden and disposed here to keep it from lingering in the notification area.
            trayMenu.Items.Add("Exit", null, (s, e) =>
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
                Environment.Exit(0);
            });

            trayIcon.ContextMenuStrip = trayMenu;

            // Add debug message if menu is empty
            if (trayMenu.Items.Count == 0)
            {
                MessageBox.Show("No items in the context menu!", "Debug", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// On first run, creates the folder and writes a default config. It then loads the key,
        /// URL, hotkeys and microphone index into fields, back-fills missing settings, and may open
        /// the configuration dialog. Any failure is wrapped and rethrown, which makes the
        /// constructor show it and abort.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {               
                string configDir = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                if (!File.Exists(configPath))
                {
                    // Defaults: the local backend at port 8000, an empty key, Ctrl+Space to
                    // start/stop, Ctrl+Alt+Space to discard and Ctrl+Alt+Escape for the exit slot.
                    var initialConfig = new AppConfig
                    {
                        ApiKey = "",
                        ApiUrl = "https://api.openai.com/v1/audio/transcriptions",
                        LocalApiUrl = "http://localhost:8000",
                        UseLocalApi = true,
                        ModelSize = "large",
                        Hotkeys = new HotkeysConfig
                        {
                            StartStop = new HotkeyConfig { Modifier = "Control", Key = "Space" },
                            Discard = new HotkeyConfig { Modifier = "Control+Alt", Key = "Space" },
                            Exit = new HotkeyConfig { Modifier = "Control+Alt", Key = "Escape" }
                        },
                        SelectedMicrophoneIndex = -1
                    };
                    File.WriteAllText(configPath, JsonConvert.SerializeObject(initialConfig, Formatting.Indented));
                }

                var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                apiKey = config?.ApiKey ?? "";
                apiUrl = config?.ApiUrl ?? "https://api.openai.com/v1/audio/transcriptions";
                hotkeyConfig = config?.Hotkeys ?? new HotkeysConfig();
                currentMicrophoneIndex = config?.SelectedMicrophoneIndex ?? -1;

                // Migration code for old configs
                bool needsUpdate = false;
                if (string.IsNullOrEmpty(config.LocalApiUrl))
                {
                    config.LocalApiUrl = "http://localhost:8000";
                    needsUpdate = true;
                }
                if (string.IsNullOrEmpty(config.ModelSize))
                {
                    config.ModelSize = "large";
                    needsUpdate = true;
                }

                if (needsUpdate)
                {
                    File.WriteAllText(configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
                }

                // Check if we need to show the configuration dialog
                bool needsConfiguration = false;
                
                // Validation follows the same precedence as StopRecording's dispatch: local, then
                // external, then the remote API, which needs only a key.
                if (config.UseLocalApi)
                {
                    if (string.IsNullOrEmpty(config.LocalApiUrl) || string.IsNullOrEmpty(config.ModelSize)) 
                    {
                        needsConfiguration = true;
                    }
                }
                else if (config.UseExternalApi)
                {
                    if (string.IsNullOrEmpty(config.ExternalApiUrl) || string.IsNullOrEmpty(config.ExternalApiUsername) || 
                        string.IsNullOrEmpty(config.ExternalApiPassword) || string.IsNullOrEmpty(config.ModelSize)) 
                    {
                        needsConfiguration = true;
                    }
                }
                else
                {
                    // For remote API, check API key
                    if (string.IsNullOrEmpty(apiKey))
                    {
                        needsConfiguration = true;
                    }
                }
                
                if (needsConfiguration)
                {
                    // The fields above were read before the dialog opens. The remote key is
                    // re-read from the file by ReloadConfiguration before every remote upload, so
                    // a key entered here is still used.
                    ApiKeyConfigForm.ShowConfiguration();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to load configuration", ex);
            }
        }

        /// <summary>
        /// Disposes any existing device, then resolves the device from config by name first and
        /// index second. It creates a 44.1 kHz mono capture device that is not yet started. On
        /// failure it shows an error and resets the selection to the default device, and waveIn may
        /// then be left null.
        /// </summary>
        private void InitializeAudio()
        {
            try
            {
                if (waveIn != null)
                {
                    waveIn.Dispose();
                    waveIn = null;
                }

                LoadMicrophoneFromConfig();

                waveIn = new WaveInEvent();

                if (currentMicrophoneIndex >= 0)
                {
                    waveIn.DeviceNumber = currentMicrophoneIndex;
                }

                // The two-argument WaveFormat is 16-bit PCM. WaveIn_DataAvailable relies on this
                // when it decodes two bytes per sample.
                waveIn.WaveFormat = new WaveFormat(44100, 1);
                waveIn.DataAvailable += WaveIn_DataAvailable;
                // At 44,100 samples per second, a 30 ms buffer holds 1,323 samples, or 2,646
                // bytes.
                waveIn.BufferMilliseconds = RECORD_BUFFER_SIZE_MS;
                
                LogError($"Initialized audio with microphone: {currentMicrophoneName} (index: {currentMicrophoneIndex})");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing microphone: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                currentMicrophoneIndex = -1;
                currentMicrophoneName = "Default Device";
            }
        }

        /// <summary>
        /// Raised by WaveInEvent on its capture thread rather than on the UI thread. It appends the
        /// buffer to the WAV file, computes the buffer's peak level for the waveform window, and
        /// stops the recording once the length limit is reached.
        /// </summary>
        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Counting happens before the writer check, so buffers that arrive after the writer
            // was detached still add to the total.
            currentRecordLength += RECORD_BUFFER_SIZE_MS;
            // Copied into a local so a concurrent assignment of null cannot land between the check
            // and the write. A writer disposed mid-write raises ObjectDisposedException, which is
            // swallowed.
            var writer = waveWriter;
            if (writer != null)
            {
                try 
                {
                    writer.Write(e.Buffer, 0, e.BytesRecorded);
                    writer.Flush();
                }
                catch (ObjectDisposedException) { }
            }
            
            float peak = 0;
            for (int i = 0; i < e.BytesRecorded; i += 2)
            {
                // Samples are little-endian 16-bit, low byte first. For example, bytes 0x00, 0x40
                // give 16384, which is 0.5 after scaling; bytes 0x00, 0x80 give -32768, which is
                // -1.0, or 1.0 in absolute value.
                short sample = (short)((e.Buffer[i + 1] << 8) | e.Buffer[i]);
                float sample32 = sample / 32768f;
                peak = Math.Max(peak, Math.Abs(sample32));
            }
            
            lastPeakLevel = peak;
            
            if (waveFormWindow != null && !waveFormWindow.IsDisposed && waveFormWindow.Visible)
            {
                try
                {
                    // Invoke blocks the capture thread until the UI thread has applied the level.
                    // A window disposed in the meantime drops the reference, so later buffers skip
                    // the update.
                    waveFormWindow.Invoke(new Action(() => waveFormWindow.UpdateAudioLevel(lastPeakLevel)));
                }
                catch (ObjectDisposedException)
                {
                    waveFormWindow = null;
                }
            }

            if (currentRecordLength >= MAX_RECORD_DURATION_MS)
            {
                forceStop = true;
                // StopRecording runs on the UI thread. Because it is async void, Invoke returns
                // once it reaches its first await.
                this.Invoke(new Action(() => StopRecording()));
            }
        }

        private void Form1_KeyDown(object sender, KeyEventArgs e) { }

        /// <summary>
        /// Handles a microphone menu click. It ends any running recording, tears down the old
        /// device, validates the index, builds and saves the new device, then opens and closes it
        /// briefly as an access test. Any exception falls back to the default device and saves -1,
        /// so waveIn is usable afterwards unless the fallback itself fails.
        /// </summary>
        private async void ChangeMicrophone(int deviceIndex)
        {
            try
            {
                if (isRecording)
                {
                    // A recording in progress is finished normally, including transcription, not
                    // discarded.
                    StopRecording();
                }

                // StopRecording sets waveWriter to null before its first await, so a writer is
                // still present here only if that hand-off was not reached.
                if (waveWriter != null)
                {
                    var writerToDispose = waveWriter;
                    waveWriter = null;
                    await Task.Delay(50);
                    writerToDispose.Dispose();
                }

                if (waveIn != null)
                {
                    waveIn.StopRecording();
                    // The handler is detached before disposal so the old device can no longer call
                    // into this form.
                    waveIn.DataAvailable -= WaveIn_DataAvailable;
                    waveIn.Dispose();
                    waveIn = null;
                }

                // Accepts -1 or 0 to DeviceCount - 1. With two devices, -1, 0 and 1 pass, while 2
                // or -2 go to the fallback.
                if (deviceIndex >= -1 && (deviceIndex == -1 || deviceIndex < WaveIn.DeviceCount))
                {
                    waveIn = new WaveInEvent();
                    
                    if (deviceIndex >= 0)
                    {
                        waveIn.DeviceNumber = deviceIndex;
                    }
                    
                    waveIn.WaveFormat = new WaveFormat(44100, 1);
                    waveIn.DataAvailable += WaveIn_DataAvailable;
                    waveIn.BufferMilliseconds = RECORD_BUFFER_SIZE_MS;
                    
                    // SaveMicrophoneToConfig also updates currentMicrophoneIndex and
                    // currentMicrophoneName, which the title line below reads.
                    SaveMicrophoneToConfig(deviceIndex);
                    
                    this.Text = $"Ready | Mic: {currentMicrophoneName}";
                    
                    // Test microphone access
                    try
                    {
                        // The start/stop test blocks the UI thread for about 100 ms. Its failure
                        // becomes an exception so the outer catch switches to the default device.
                        waveIn.StartRecording();
                        System.Threading.Thread.Sleep(50);
                        waveIn.StopRecording();
                        System.Threading.Thread.Sleep(50);
                        LogError($"Microphone test successful for: {currentMicrophoneName}");
                    }
                    catch (Exception ex)
                    {
                        LogError($"Microphone test failed for: {currentMicrophoneName} - {ex.Message}");
                        throw new Exception($"Selected microphone is not accessible: {ex.Message}");
                    }
                }
                else
                {
                    throw new Exception("Invalid microphone index");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error changing microphone: {ex.Message}\nFalling back to default device.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                try
                {
                    currentMicrophoneIndex = -1;
                    waveIn?.Dispose();
                    waveIn = new WaveInEvent();
                    waveIn.WaveFormat = new WaveFormat(44100, 1);
                    waveIn.DataAvailable += WaveIn_DataAvailable;
                    waveIn.BufferMilliseconds = RECORD_BUFFER_SIZE_MS;
                    SaveMicrophoneToConfig(-1);
                }
                catch (Exception fallbackEx)
                {
                    MessageBox.Show($"Could not initialize default microphone: {fallbackEx.Message}", "Critical Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Does a read-modify-write of the whole config so other settings survive. The in-memory
        /// index and name change only after the file write succeeds, and on failure a warning is
        /// shown and both keep their old values.
        /// </summary>
        private void SaveMicrophoneToConfig(int deviceIndex)
        {
            try
            {
                string configDir = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }
                
                var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                config.SelectedMicrophoneIndex = deviceIndex;
                // The product name is stored so the next start can find the device by name even if
                // its index has moved.
                config.SelectedMicrophoneName = GetMicrophoneName(deviceIndex);
                File.WriteAllText(configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
                
                currentMicrophoneIndex = deviceIndex;
                currentMicrophoneName = config.SelectedMicrophoneName;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving microphone selection: {ex.Message}", "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Resolves the saved microphone, preferring the stored name because it stays stable when
        /// device order changes. If the name is empty or not found, it uses the stored index when
        /// in range and re-saves it so the name is refreshed. Otherwise, or on any error, it
        /// selects the default device.
        /// </summary>
        private void LoadMicrophoneFromConfig()
        {
            try
            {
                var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                
                if (!string.IsNullOrEmpty(config.SelectedMicrophoneName))
                {
                    int foundByName = FindMicrophoneByName(config.SelectedMicrophoneName);
                    // -2 is FindMicrophoneByName's not-found value, while -1 is a real result
                    // meaning the default device. For example, a saved name now reported at index
                    // 1 yields 1.
                    if (foundByName != -2)
                    {
                        currentMicrophoneIndex = foundByName;
                        currentMicrophoneName = config.SelectedMicrophoneName;
                        return;
                    }
                }
                
                int deviceIndex = config.SelectedMicrophoneIndex;
                if (deviceIndex >= -1 && (deviceIndex == -1 || deviceIndex < WaveIn.DeviceCount))
                {
                    currentMicrophoneIndex = deviceIndex;
                    currentMicrophoneName = GetMicrophoneName(deviceIndex);
                    SaveMicrophoneToConfig(deviceIndex);
                }
                else
                {
                    currentMicrophoneIndex = -1;
                    currentMicrophoneName = "Default Device";
                }
            }
            catch (Exception)
            {
                currentMicrophoneIndex = -1;
                currentMicrophoneName = "Default Device";
            }
        }

        /// <summary>
        /// Returns "Default Device" for -1 and the driver's product name for a valid index.
        /// Anything else, including a lookup error, returns "Unknown Device".
        /// </summary>
        private string GetMicrophoneName(int deviceIndex)
        {
            if (deviceIndex == -1)
                return "Default Device";
            
            try
            {
                if (deviceIndex >= 0 && deviceIndex < WaveIn.DeviceCount)
                {
                    return WaveIn.GetCapabilities(deviceIndex).ProductName;
                }
            }
            catch (Exception ex)
            {
                LogError($"Error getting microphone name for index {deviceIndex}: {ex.Message}");
            }
            
            return "Unknown Device";
        }

        /// <summary>
        /// Returns -2 for an empty name or no match, and -1 for the literal "Default Device". The
        /// exact case-insensitive match is tried across all devices before any substring match, so
        /// an exact name always wins.
        /// </summary>
        private int FindMicrophoneByName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return -2;
                
            if (deviceName == "Default Device")
                return -1;
            
            try
            {
                for (int i = 0; i < WaveIn.DeviceCount; i++)
                {
                    var capability = WaveIn.GetCapabilities(i);
                    string name = capability.ProductName;
                    
                    if (string.Equals(name, deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
                
                // The second pass accepts containment in either direction, and the first device in
                // order wins. For example, a saved "Headset Mic" matches a device reporting
                // "Headset Mic (2)". Such matches are logged.
                for (int i = 0; i < WaveIn.DeviceCount; i++)
                {
                    var capability = WaveIn.GetCapabilities(i);
                    string name = capability.ProductName;
                    
                    if (name.IndexOf(deviceName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        deviceName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LogError($"Microphone found by partial match: '{deviceName}' -> '{name}'");
                        return i;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Error searching for microphone '{deviceName}': {ex.Message}");
            }
            
            return -2; // Not found
        }

        /// <summary>
        /// Rebuilds the submenu: a Default Device entry checked when the index is -1, a separator,
        /// then one entry per device present now. A device that cannot be queried is logged and
        /// left out.
        /// </summary>
        private void UpdateMicrophoneMenu(ToolStripMenuItem microphoneMenu)
        {
            microphoneMenu.DropDownItems.Clear();
            
            foreach (ToolStripMenuItem item in microphoneMenu.DropDownItems)
            {
                item.Checked = false;
            }
            
            var defaultMicItem = new ToolStripMenuItem("Default Device")
            {
                Checked = (currentMicrophoneIndex == -1)
            };
            
            defaultMicItem.Click += (s, e) =>
            {
                UncheckAllMicrophoneItems(microphoneMenu);
                ((ToolStripMenuItem)s).Checked = true;
                ChangeMicrophone(-1);
            };
            
            microphoneMenu.DropDownItems.Add(defaultMicItem);
            microphoneMenu.DropDownItems.Add(new ToolStripSeparator());
            
            int deviceCount = WaveIn.DeviceCount;
            
            for (int i = 0; i < deviceCount; i++)
            {
                try
                {
                    var capability = WaveIn.GetCapabilities(i);
                    string name = capability.ProductName;
                    
                    // A device is also checked when its name matches the saved name, which covers
                    // a device whose index differs from the stored one. The name test is skipped
                    // when the default device is selected.
                    bool isSelected = (currentMicrophoneIndex == i) || 
                        (currentMicrophoneIndex != -1 && 
                         string.Equals(currentMicrophoneName, name, StringComparison.OrdinalIgnoreCase));
                    
                    var item = new ToolStripMenuItem(name)
                    {
                        Checked = isSelected
                    };
                    
                    // A C# for loop shares a single i across iterations, so each click handler
                    // needs its own copy to switch to the right device.
                    int capturedIndex = i;
                    item.Click += (s, e) =>
                    {
                        // The checkmark moves at once; ChangeMicrophone then switches the device.
                        UncheckAllMicrophoneItems(microphoneMenu);
                        
                        ((ToolStripMenuItem)s).Checked = true;
                        ChangeMicrophone(capturedIndex);
                    };
                    
                    microphoneMenu.DropDownItems.Add(item);
                }
                catch (Exception ex)
                {
                    LogError($"Error adding microphone {i} to menu: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Separators are not ToolStripMenuItem and are skipped by the type test.
        /// </summary>
        private void UncheckAllMicrophoneItems(ToolStripMenuItem microphoneMenu)
        {
            foreach (ToolStripItem item in microphoneMenu.DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem)
                {
                    menuItem.Checked = false;
                }
            }
        }

        /// <summary>
        /// HandleHotkey calls this after setting isRecording. It stops the device in case it is
        /// still running, opens a new temp WAV writer, starts capture and shows the waveform
        /// window. On failure it clears both flags, which is how HandleHotkey learns not to start
        /// the tray animation.
        /// </summary>
        private void StartRecording()
        {
            try
            {
                // Ensure microphone is stopped before creating window
                try
                {
                    // Stopping a device that was never started may throw
                    // InvalidOperationException, which is expected here and ignored.
                    waveIn.StopRecording();
                }
                catch (InvalidOperationException) { }

                System.Threading.Thread.Sleep(10);

                // Creates a zero-length file with a unique name that the writer then opens. The
                // writer exists before capture starts, so the first buffer already has a file to
                // go to.
                tempWavPath = Path.GetTempFileName();
                waveWriter = new WaveFileWriter(tempWavPath, waveIn.WaveFormat);

                // Start recording before showing UI
                waveIn.StartRecording();

                // The window is reused across recordings and created again only after disposal. It
                // is centred horizontally, 10 px above the bottom of the primary working area; for
                // example, a 1920-wide area and a 400-wide window give x = 760.
                if (waveFormWindow == null || waveFormWindow.IsDisposed)
                {
                    waveFormWindow = new WaveFormWindow();
                    var currentScreen = Screen.PrimaryScreen;
                    var workingArea = currentScreen.WorkingArea;
                    waveFormWindow.Location = new Point(
                        (workingArea.Width - waveFormWindow.Width) / 2,
                        workingArea.Bottom - waveFormWindow.Height - 10
                    );
                }

                waveFormWindow.ResetWarningState();
                waveFormWindow.Show();
            }
            catch (Exception ex)
            {
                isRecording = false;
                isRecordingProcessed = false;
                MessageBox.Show($"Error starting recording: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Async void, started from HandleHotkey or from the length limit. It stops capture and
        /// closes the WAV file, plays the success animation, converts to MP3 when needed, uploads
        /// to the configured backend, and deletes temp files when they are not kept. The flags are
        /// reset in finally only after the upload finishes, so isRecordingProcessed stays set
        /// throughout and further start/stop presses are ignored.
        /// </summary>
        private async void StopRecording()
        {
            // On the length-limit path the device gets an extra stop and the flag is cleared
            // before the normal stop below.
            if (forceStop)
            {
                waveIn.StopRecording();
                forceStop = false;
            }

            string tempMp3Path = null;
            try
            {
                waveIn.StopRecording();
                currentRecordLength = 0;

                if (waveWriter != null)
                {
                    // This local hides the field and is taken from the writer, so it names the
                    // file that was actually written.
                    var tempWavPath = waveWriter.Filename;
                    
                    var writerToDispose = waveWriter;
                    waveWriter = null;
                    // The delay lets a data callback already holding the writer finish its write
                    // before the file is closed.
                    await Task.Delay(50);
                    writerToDispose.Dispose();

                    if (waveFormWindow != null && !waveFormWindow.IsDisposed)
                    {
                        await waveFormWindow.ShowSuccessAnimationAndClose();
                    }
                    
                    this.Text = "Transcribing...";

                    if (!disableTranscription)
                    {
                        // Read fresh so a backend change in the configuration dialog applies to
                        // this recording.
                        var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                        // The remote upload needs MP3. Kept files are also converted. Only the
                        // local backend with keepRecordFiles off stays WAV-only; the external
                        // backend with UseLocalApi off converts too, though it uploads the WAV.
                        bool needsMp3 = !config.UseLocalApi || keepRecordFiles;
                        if (needsMp3)
                        {
                            // A GUID in the name keeps recordings from overwriting each other in
                            // the temp folder.
                            tempMp3Path = Path.Combine(Path.GetTempPath(), $"recording_{Guid.NewGuid()}.mp3");
                            using (var reader = new WaveFileReader(tempWavPath))
                            using (var writer = new LameMP3FileWriter(tempMp3Path, reader.WaveFormat, LAMEPreset.STANDARD, null))
                            {
                                reader.CopyTo(writer);
                            }
                            lastRecordingPath = tempMp3Path;
                        }
                        else
                        {
                            lastRecordingPath = tempWavPath;
                        }

                        if (config.UseLocalApi)
                        {
                            await TranscribeAudioLocal(tempWavPath);
                        }
                        else if (config.UseExternalApi)
                        {
                            await TranscribeAudioExternal(tempWavPath);
                        }
                        else
                        {
                            // Guards the remote path, which can only upload MP3.
                            if (tempMp3Path == null)
                            {
                                throw new Exception("MP3 conversion failed or wasn't performed");
                            }
                            await TranscribeAudio(tempMp3Path);
                        }
                    }

                    try
                    {
                        // The two deletions run only when keepRecordFiles is false. A failed
                        // deletion is reported but does not undo the transcription.
                        if (!keepRecordFiles && File.Exists(tempWavPath))
                        {
                            File.Delete(tempWavPath);
                        }
                        if (!keepRecordFiles && tempMp3Path != null && File.Exists(tempMp3Path))
                        {
                            File.Delete(tempMp3Path);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error deleting temp files: {ex.Message}", "Warning");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error stopping recording: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after transcription, or after a failure, and returns the tray to its idle
                // state.
                animationTimer.Stop();
                isRecordingProcessed = false;
                isRecording = false;
                
                trayIcon.Icon = passiveIcon;
            }
        }

        /// <summary>
        /// Picks the reader by extension: .mp3 uses Mp3FileReader, and anything else, including the
        /// .tmp WAV from GetTempFileName, uses WaveFileReader. Returns seconds, and reader
        /// exceptions reach the caller.
        /// </summary>
        private double GetMp3Duration(string filePath)
        {
            if (Path.GetExtension(filePath).ToLower() == ".mp3")
            {
                using (var reader = new Mp3FileReader(filePath))
                {
                    return reader.TotalTime.TotalSeconds;
                }
            }
            else
            {
                using (var reader = new WaveFileReader(filePath))
                {
                    return reader.TotalTime.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Draws the double chevron in orange on a 16×16 transparent bitmap. It returns new
        /// Icon(icon, 16, 16), a separate instance, so the finally block can dispose the wrapper
        /// made from the handle. On failure it returns a copy of passiveIcon.
        /// </summary>
        private Icon CreateWarningIcon()
        {
            Bitmap bitmap = null;
            Graphics graphics = null;
            Icon icon = null;
            
            try
            {
                bitmap = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                graphics = Graphics.FromImage(bitmap);
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                PointF[] leftArrow = new PointF[]
                {
                    new PointF(2, 2),
                    new PointF(2, 14),
                    new PointF(8, 8)
                };

                PointF[] rightArrow = new PointF[]
                {
                    new PointF(8, 2),
                    new PointF(8, 14),
                    new PointF(14, 8)
                };

                using (SolidBrush orangeBrush = new SolidBrush(Color.FromArgb(255, 255, 200, 0)))
                {
                    graphics.FillPolygon(orangeBrush, leftArrow);
                    graphics.FillPolygon(orangeBrush, rightArrow);
                }

                IntPtr hIcon = bitmap.GetHicon();
                icon = Icon.FromHandle(hIcon);
                
                return new Icon(icon, 16, 16);
            }
            catch (Exception ex)
            {
                LogError($"Error creating warning icon: {ex.Message}");
                return new Icon(passiveIcon, 16, 16);
            }
            finally
            {
                if (graphics != null)
                {
                    graphics.Dispose();
                }
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
                if (icon != null)
                {
                    icon.Dispose();
                }
            }
        }

        /// <summary>
        /// Posts the WAV as multipart form data, with the chosen model, to the local server using
        /// the shared client. It expects JSON with a text field, which is trimmed, written to the
        /// history and pasted. Errors are logged and shown but not rethrown, so StopRecording goes
        /// on to file cleanup.
        /// </summary>
        private async Task TranscribeAudioLocal(string wavPath)
        {
            try
            {
                // Clears the Bearer header that the constructor or a remote upload left on the
                // shared client.
                ReloadConfiguration();

                var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                if (string.IsNullOrEmpty(config?.LocalApiUrl))
                {
                    throw new Exception("Local API URL is not configured");
                }

                string modelName;
                // A null ModelSize falls through to default, so an unset value also selects the
                // large model.
                switch (config.ModelSize)
                {
                    case "large": modelName = "Systran/faster-whisper-large-v3"; break;
                    case "medium": modelName = "Systran/faster-whisper-medium"; break;
                    case "small": modelName = "Systran/faster-whisper-small"; break;
                    case "tiny": modelName = "Systran/faster-whisper-tiny"; break;
                    default: modelName = "Systran/faster-whisper-large-v3"; break;
                }

                using (var fileStream = new FileStream(wavPath, FileMode.Open, FileAccess.Read))
                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new StreamContent(fileStream);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                    content.Add(fileContent, "file", Path.GetFileName(wavPath));
                    content.Add(new StringContent(modelName), "model");

                    var response = await httpClient.PostAsync($"{config.LocalApiUrl}/v1/audio/transcriptions", content);
                    if (response.IsSuccessStatusCode)
                    {
                        var textResponse = await response.Content.ReadAsStringAsync();
                        // An empty or whitespace body produces neither a paste nor a log line; a
                        // text field that is blank after trimming is logged as an empty recording.
                        if (!string.IsNullOrWhiteSpace(textResponse))
                        {
                            var jsonResponse = JsonConvert.DeserializeAnonymousType(textResponse, new { text = "" });
                            string cleanedResponse = jsonResponse?.text?.Trim() ?? "";
                            if (!string.IsNullOrWhiteSpace(cleanedResponse))
                            {
                                // The history entry is written before the paste. A logging failure
                                // is reported inside AppendToLog and does not stop the paste.
                                AppendToLog(cleanedResponse);
                                // The continuation after await may resume off the UI thread.
                                // Clipboard access needs the STA UI thread and SendKeys needs the
                                // UI thread, so the work is marshalled when required.
                                if (this.InvokeRequired)
                                {
                                    this.Invoke(new Action(() => {
                                        Clipboard.SetText(cleanedResponse);
                                        // Ctrl+V goes to whichever window has focus. The
                                        // transcription is left on the clipboard, replacing what
                                        // was there before.
                                        SendKeys.Send("^v");
                                    }));
                                }
                                else
                                {
                                    Clipboard.SetText(cleanedResponse);
                                    SendKeys.Send("^v");
                                }
                            }
                            else
                            {
                                LogError("Recording was empty - no transcription to process");
                            }
                        }
                    }
                    else
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        throw new Exception($"API Error: {response.StatusCode}\n{errorContent}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Transcription error: {ex.Message}");
                MessageBox.Show($"Error during local transcription: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same flow as the local upload, except it uses a dedicated HttpClient with Basic
        /// authentication and does not touch the shared client's headers. It requires a URL, a
        /// username and a password; a missing one throws before any request is made.
        /// </summary>
        private async Task TranscribeAudioExternal(string wavPath)
        {
            try
            {
                var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                if (string.IsNullOrEmpty(config?.ExternalApiUrl))
                {
                    throw new Exception("External API URL is not configured");
                }
                if (string.IsNullOrEmpty(config?.ExternalApiUsername) || string.IsNullOrEmpty(config?.ExternalApiPassword))
                {
                    throw new Exception("External API username and password are required");
                }

                string modelName;
                switch (config.ModelSize)
                {
                    case "large": modelName = "Systran/faster-whisper-large-v3"; break;
                    case "medium": modelName = "Systran/faster-whisper-medium"; break;
                    case "small": modelName = "Systran/faster-whisper-small"; break;
                    case "tiny": modelName = "Systran/faster-whisper-tiny"; break;
                    default: modelName = "Systran/faster-whisper-large-v3"; break;
                }

                // Disposing authClient also disposes this handler, so both live only for this
                // request.
                var handler = new HttpClientHandler();

                using (var authClient = new HttpClient(handler))
                {
                    // Builds the Basic credential from "username:password". For example,
                    // "user:pass" encodes to "dXNlcjpwYXNz". Encoding.ASCII replaces non-ASCII
                    // characters with '?' before encoding.
                    string credentials = Convert.ToBase64String(
                        Encoding.ASCII.GetBytes($"{config.ExternalApiUsername}:{config.ExternalApiPassword}"));
                    authClient.DefaultRequestHeaders.Authorization = 
                        new AuthenticationHeaderValue("Basic", credentials);

                    using (var fileStream = new FileStream(wavPath, FileMode.Open, FileAccess.Read))
                    using (var content = new MultipartFormDataContent())
                    {
                        var fileContent = new StreamContent(fileStream);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        content.Add(fileContent, "file", Path.GetFileName(wavPath));
                        content.Add(new StringContent(modelName), "model");

                        var response = await authClient.PostAsync($"{config.ExternalApiUrl}/v1/audio/transcriptions", content);
                        if (response.IsSuccessStatusCode)
                        {
                            var textResponse = await response.Content.ReadAsStringAsync();
                            if (!string.IsNullOrWhiteSpace(textResponse))
                            {
                                var jsonResponse = JsonConvert.DeserializeAnonymousType(textResponse, new { text = "" });
                                string cleanedResponse = jsonResponse?.text?.Trim() ?? "";
                                if (!string.IsNullOrWhiteSpace(cleanedResponse))
                                {
                                    AppendToLog(cleanedResponse);
                                    if (this.InvokeRequired)
                                    {
                                        this.Invoke(new Action(() => {
                                            Clipboard.SetText(cleanedResponse);
                                            SendKeys.Send("^v");
                                        }));
                                    }
                                    else
                                    {
                                        Clipboard.SetText(cleanedResponse);
                                        SendKeys.Send("^v");
                                    }
                                }
                                else
                                {
                                    LogError("Recording was empty - no transcription to process");
                                }
                            }
                        }
                        else
                        {
                            var errorContent = await response.Content.ReadAsStringAsync();
                            throw new Exception($"External API Error: {response.StatusCode}\n{errorContent}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"External transcription error: {ex.Message}");
                MessageBox.Show($"Error during external transcription: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reloads the config so apiUrl and the bearer header are current, reads the whole MP3 into
        /// memory, and posts it with a fixed model name to apiUrl as-is. Unlike the local and
        /// external paths, no path is appended, so apiUrl must be the full endpoint. Failures are
        /// reported with tray balloons instead of message boxes.
        /// </summary>
        private async Task TranscribeAudio(string audioFilePath)
        {
            try
            {
                ReloadConfiguration();

                using (var formData = new MultipartFormDataContent())
                {
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(audioFilePath));
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("audio/mpeg");
                    formData.Add(fileContent, "file", Path.GetFileName(audioFilePath));
                    formData.Add(new StringContent("whisper-1"), "model");

                    var response = await httpClient.PostAsync(apiUrl, formData);

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonResponse = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeAnonymousType(jsonResponse, new { text = "" });

                        // A response without a text field is skipped silently.
                        if (result?.text != null)
                        {
                            string cleanedText = result.text.Trim();
                            
                            if (!string.IsNullOrWhiteSpace(cleanedText))
                            {
                                AppendToLog(cleanedText);
                                if (this.InvokeRequired)
                                {
                                    this.Invoke(new Action(() => {
                                        Clipboard.SetText(cleanedText);
                                        SendKeys.Send("^v");
                                    }));
                                }
                                else
                                {
                                    Clipboard.SetText(cleanedText);
                                    SendKeys.Send("^v");
                                }
                            }
                            else
                            {
                                LogError("Recording was empty - no transcription to process");
                            }
                        }
                    }
                    else
                    {
                        string errorContent = await response.Content.ReadAsStringAsync();
                        throw new Exception($"API Error: {response.StatusCode}\n{errorContent}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The check is a case-insensitive substring match on the message. For example, a
                // 401 response throws "API Error: Unauthorized..." and opens the configuration
                // dialog. Any other failure only shows a generic balloon.
                string errorMessage = ex.Message.ToLower();
                if (errorMessage.Contains("unauthorized") || errorMessage.Contains("api key"))
                {
                    trayIcon.ShowBalloonTip(3000, "API Key Error", 
                        "There might be an issue with your API key. Opening configuration...", 
                        ToolTipIcon.Warning);
                    ApiKeyConfigForm.ShowConfiguration();
                    ReloadConfiguration();
                }
                else
                {
                    trayIcon.ShowBalloonTip(3000, "Transcription Error", 
                        "Failed to transcribe audio. Please try again.", 
                        ToolTipIcon.Error);
                }
                LogError($"Transcription error: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a timestamped line to the end of the history file, creating its folder when
        /// needed. Any failure is swallowed so that logging can never raise an exception of its
        /// own.
        /// </summary>
        private void LogError(string message)
        {
            try
            {
                string logDir = Path.GetDirectoryName(logFilePath);
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                
                File.AppendAllText(logFilePath, $"[{DateTime.Now}] {message}\n");
            }
            catch
            {
                // Silently fail if error logging itself fails
            }
        }

        private void AppendToLog(string transcription)
        {
            try
            {
                string logDir = Path.GetDirectoryName(logFilePath);
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                double duration = GetMp3Duration(lastRecordingPath);
                string entry = $"[{timestamp}] ({duration:F1} seconds)\n{transcription}";
                
                string[] existingLines = File.Exists(logFilePath) ? File.ReadAllLines(logFilePath) : new string[0];
                
                double totalDuration = duration;
                // The previous total is parsed from the existing header. For example, "Total
                // Recording Time: 12.5 seconds" splits on ':' to "12.5 seconds", then on ' ' to
                // "12.5"; adding a 3.2 s recording gives 15.7. An unparsable header adds nothing.
                if (existingLines.Length > 0 && existingLines[0].StartsWith("Total Recording Time:"))
                {
                    string timeStr = existingLines[0].Split(':')[1].Trim();
                    if (double.TryParse(timeStr.Split(' ')[0], out double currentTotal))
                    {
                        totalDuration += currentTotal;
                    }
                }
                
                string totalTimeLine = $"Total Recording Time: {totalDuration:F1} seconds";
                
                var newLines = new List<string>
                {
                    totalTimeLine,
                    "",
                    entry,
                    ""
                };
                
                int existingStartIndex = 0;
                // Skips the old header at index 0 and any blank lines that follow it, or blank
                // lines at the very start. This keeps the rebuilt file from gaining a second
                // header or growing blank lines between the newest two entries.
                while (existingStartIndex < existingLines.Length && 
                      ((existingStartIndex == 0 && existingLines[0].StartsWith("Total Recording Time:")) || string.IsNullOrWhiteSpace(existingLines[existingStartIndex])))
                {
                    existingStartIndex++;
                }
                
                if (existingStartIndex < existingLines.Length)
                {
                    newLines.AddRange(existingLines.Skip(existingStartIndex));
                }
                
                File.WriteAllLines(logFilePath, newLines);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error writing to log file: {ex.Message}", "Logging Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void UpdateTotalRecordingTime(double newDuration)
        {
            try
            {
                string logDir = Path.GetDirectoryName(logFilePath);
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                string[] existingLines = File.Exists(logFilePath) ? File.ReadAllLines(logFilePath) : new string[0];
                
                double totalDuration = newDuration;
                if (existingLines.Length > 0 && existingLines[0].StartsWith("Total Recording Time:"))
                {
                    string timeStr = existingLines[0].Split(':')[1].Trim();
                    if (double.TryParse(timeStr.Split(' ')[0], out double currentTotal))
                    {
                        totalDuration += currentTotal;
                    }
                }

                string totalTimeLine = $"Total Recording Time: {totalDuration:F1} seconds\n\n";
                
                if (existingLines.Length > 0)
                {
                    int startIndex = 1;
                    while (startIndex < existingLines.Length && string.IsNullOrWhiteSpace(existingLines[startIndex]))
                        startIndex++;
                    
                    var newContent = new[] { totalTimeLine.TrimEnd(), "" }.Concat(existingLines.Skip(startIndex));
                    File.WriteAllLines(logFilePath, newContent);
                }
                else
                {
                    File.WriteAllText(logFilePath, totalTimeLine);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating total recording time: {ex.Message}", "Logging Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Splits Modifier on '+' and ORs the matching MOD_ flags, ignoring unknown names. It
        /// parses Key case-insensitively as a Keys name and throws on an unknown key. For example,
        /// "Control+Alt" with "Space" gives modifiers 0x0003 and key 32.
        /// </summary>
        private (uint modifiers, uint key) ParseHotkeyConfig(HotkeyConfig config)
        {
            uint modifiers = 0;
            foreach (string mod in config.Modifier.Split('+'))
            {
                switch (mod.Trim().ToLower())
                {
                    case "control": modifiers |= NativeMethods.MOD_CONTROL; break;
                    case "alt": modifiers |= NativeMethods.MOD_ALT; break;
                    case "shift": modifiers |= NativeMethods.MOD_SHIFT; break;
                    case "win": modifiers |= NativeMethods.MOD_WIN; break;
                }
            }

            if (!Enum.TryParse(config.Key, true, out Keys key))
            {
                throw new ArgumentException($"Invalid key name: {config.Key}");
            }

            return (modifiers, (uint)key);
        }

        /// <summary>
        /// Parses all three hotkeys before registering any, so one bad entry throws and none are
        /// registered, and the error is shown. Each registration that fails gets its own warning.
        /// Only when all three fail does the application exit.
        /// </summary>
        private void RegisterGlobalHotKey()
        {
            try
            {
                bool anyKeyRegistered = false;

                (uint startStopModifiers, uint startStopKey) = ParseHotkeyConfig(hotkeyConfig.StartStop);
                (uint discardModifiers, uint discardKey) = ParseHotkeyConfig(hotkeyConfig.Discard);
                (uint exitModifiers, uint exitKey) = ParseHotkeyConfig(hotkeyConfig.Exit);

                // The ID given here comes back in WParam of WM_HOTKEY. Registering an ID that is
                // still registered on this window fails, which matters if the Active toggle is
                // flipped on twice.
                if (NativeMethods.RegisterHotKey(Handle, HOTKEY_ID, startStopModifiers, startStopKey))
                {
                    anyKeyRegistered = true;
                }
                else
                {
                    MessageBox.Show($"Could not register the hot key {hotkeyConfig.StartStop.Modifier}+{hotkeyConfig.StartStop.Key}", 
                        "Hot Key Registration Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (NativeMethods.RegisterHotKey(Handle, DISCARD_HOTKEY_ID, discardModifiers, discardKey))
                {
                    anyKeyRegistered = true;
                }
                else
                {
                    MessageBox.Show($"Could not register the hot key {hotkeyConfig.Discard.Modifier}+{hotkeyConfig.Discard.Key}", 
                        "Hot Key Registration Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (NativeMethods.RegisterHotKey(Handle, ESCAPE_HOTKEY_ID, exitModifiers, exitKey))
                {
                    anyKeyRegistered = true;
                }
                else
                {
                    MessageBox.Show($"Could not register the hot key {hotkeyConfig.Exit.Modifier}+{hotkeyConfig.Exit.Key}", 
                        "Hot Key Registration Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (!anyKeyRegistered)
                {
                    MessageBox.Show("Could not register any hotkeys. Please ensure no other application is using these shortcuts.", 
                        "Hot Key Registration Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error registering hotkeys: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles global hotkey messages while hotkeysEnabled is set. The start/stop ID goes to
        /// HandleHotkey. The discard and exit IDs both discard the current recording and do nothing
        /// when idle or already processing. base.WndProc runs for every message, hotkey or not.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_HOTKEY && hotkeysEnabled)
            {
                if ((int)m.WParam == HOTKEY_ID)
                {
                    HandleHotkey();
                }
                else if ((int)m.WParam == DISCARD_HOTKEY_ID || (int)m.WParam == ESCAPE_HOTKEY_ID)
                {
                    if (isRecording && !isRecordingProcessed)
                    {
                        // Set here, on the UI thread, so a start/stop press during the discard
                        // returns early instead of transcribing the discarded audio.
                        isRecordingProcessed = true;
                        // Discarding starts on the thread pool; DiscardRecording marshals itself
                        // back to the UI thread.
                        Task.Run(async () => await DiscardRecording()).ConfigureAwait(false);
                    }
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Runs on the UI thread. The first press sets isRecording and starts capture; the next
        /// press sets isRecordingProcessed and stops. Presses while isRecordingProcessed is set are
        /// dropped.
        /// </summary>
        private void HandleHotkey()
        {
            try
            {
                if (isRecordingProcessed)
                {
                    return;
                }

                if (!isRecording)
                {
                    isRecording = true;
                    StartRecording();
                    // StartRecording clears isRecording when the microphone cannot be opened.
                    if (isRecording)
                    {
                        // The tray animation runs only after capture actually started.
                        animationTimer.Start();
                    }
                }
                else
                {
                    isRecordingProcessed = true; // Prevent double-processing
                    // StopRecording returns at its first await, so the timer stop and icon reset
                    // below happen right away, while the upload is still running. Its finally
                    // repeats the same reset afterwards.
                    StopRecording();
                    animationTimer.Stop();
                    trayIcon.Icon = passiveIcon;
                    if (currentRecordingIcon != null)
                    {
                        currentRecordingIcon.Dispose();
                        currentRecordingIcon = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error handling hotkey: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Entered from the thread pool, then re-entered on the UI thread through Invoke, with the
        /// outer call awaiting the Task the inner call returns. It stops capture and animation,
        /// plays the discard animation, closes and deletes the temp WAV, and restores the idle
        /// icon. The flags are cleared in finally by both the inner and outer calls.
        /// </summary>
        private async Task DiscardRecording()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    await (Task)this.Invoke(new Func<Task>(async () => await DiscardRecording()));
                    return;
                }

                waveIn.StopRecording();
                currentRecordLength = 0;
                animationTimer.Stop();

                if (waveFormWindow != null && !waveFormWindow.IsDisposed)
                {
                    await waveFormWindow.ShowDiscardAnimationAndClose();
                }

                if (waveWriter != null)
                {
                    var writerToDispose = waveWriter;
                    waveWriter = null;
                    await Task.Delay(50);
                    writerToDispose.Dispose();

                    // The discarded WAV is deleted regardless of keepRecordFiles. The path is the
                    // field set by StartRecording.
                    if (File.Exists(tempWavPath))
                    {
                        File.Delete(tempWavPath);
                    }
                }

                if (trayIcon != null && !IsDisposed)
                {
                    trayIcon.Icon = passiveIcon;
                }
            }
            catch (Exception ex)
            {
                LogError($"Error in DiscardRecording: {ex.Message}");
                MessageBox.Show($"Error discarding recording: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (trayIcon != null && !IsDisposed)
                {
                    trayIcon.Icon = passiveIcon;
                }
            }
            finally
            {
                isRecordingProcessed = false;
                isRecording = false;
            }
        }

        /// <summary>
        /// The timer is stopped and set to null here, so Cleanup's DisposeResource sees null and
        /// skips it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (animationTimer != null)
            {
                animationTimer.Stop();
                animationTimer.Dispose();
                animationTimer = null;
            }
            Cleanup();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Draws the idle icon: two white triangles, (2,2)-(2,14)-(8,8) and (8,2)-(8,14)-(14,8),
        /// forming a double chevron. The warning, recording and disabled icons reuse this geometry.
        /// GetHicon makes a separate icon handle, so disposing the bitmap leaves passiveIcon
        /// usable.
        /// </summary>
        private void CreateCustomIcons()
        {
            using (Bitmap bitmap = new Bitmap(16, 16))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                PointF[] leftArrow = new PointF[]
                {
                    new PointF(2, 2),
                    new PointF(2, 14),
                    new PointF(8, 8)
                };

                PointF[] rightArrow = new PointF[]
                {
                    new PointF(8, 2),
                    new PointF(8, 14),
                    new PointF(14, 8)
                };

                using (Brush brush = new SolidBrush(Color.White))
                {
                    graphics.FillPolygon(brush, leftArrow);
                    graphics.FillPolygon(brush, rightArrow);
                }

                IntPtr hIcon = bitmap.GetHicon();
                passiveIcon = Icon.FromHandle(hIcon);
            }
        }

        /// <summary>
        /// The tool-window style keeps the hidden form out of the taskbar and the Alt+Tab list.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
                return cp;
            }
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Any move snaps the form to x = 0 and FORM_HEIGHT pixels above the bottom of the
            // primary screen; on a 1080-pixel-high screen that is y = 1079.
            Location = new Point(0, Screen.PrimaryScreen.Bounds.Height - FORM_HEIGHT);
        }

        /// <summary>
        /// On each tick while recording, shows the next pool frame in the tray. An exception is
        /// logged and stops the timer, freezing the icon on its last frame.
        /// </summary>
        private void AnimationTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (trayIcon != null)
                {
                    Icon icon = GetNextIcon();
                    if (icon != null)
                    {
                        trayIcon.Icon = icon;
                    }
                    else
                    {
                        Console.WriteLine("No icon available in the pool.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Error during animation: {ex.Message}");
                animationTimer.Stop();
            }
        }

        /// <summary>
        /// Draws the double chevron filled with a seven-stop vertical gradient rotated by phase.
        /// The first and last colours are equal so the cycle joins up. It returns an icon wrapping
        /// a new handle, disposes only the bitmap, graphics and brush, and returns null on failure.
        /// </summary>
        private Icon CreateRecordingIcon(float phase)
        {
            Bitmap bitmap = null;
            Graphics graphics = null;
            LinearGradientBrush brush = null;
            Icon icon = null;
            
            try
            {
                bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
                graphics = Graphics.FromImage(bitmap);
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                Color[] rainbowColors = new[]
                {
                    Color.FromArgb(255, 0, 128, 255),    // Blue
                    Color.FromArgb(255, 0, 200, 255),     // Light Blue
                    Color.FromArgb(255, 0, 255, 255),     // Cyan
                    Color.FromArgb(255, 128, 128, 255),    // Light Blue-Purple
                    Color.FromArgb(255, 255, 0, 255),     // Magenta
                    Color.FromArgb(255, 255, 100, 255),    // Light Magenta
                    Color.FromArgb(255, 0, 128, 255)      // Back to Blue
                };

                PointF[] leftArrow = new PointF[]
                {
                    new PointF(2, 2),
                    new PointF(2, 14),
                    new PointF(8, 8)
                };

                PointF[] rightArrow = new PointF[]
                {
                    new PointF(8, 2),
                    new PointF(8, 14),
                    new PointF(14, 8)
                };

                brush = new LinearGradientBrush(
                    new Rectangle(0, 0, 16, 16),
                    Color.Transparent,
                    Color.Transparent,
                    LinearGradientMode.Vertical
                );

                ColorBlend colorBlend = new ColorBlend(rainbowColors.Length);
                for (int i = 0; i < rainbowColors.Length; i++)
                {
                    colorBlend.Colors[i] = rainbowColors[i];
                    // Stops are evenly spaced from 0 to 1, so with seven colours stop i sits at
                    // i/6; i = 3 lands at 0.5.
                    colorBlend.Positions[i] = (float)i / (rainbowColors.Length - 1);
                }
                brush.InterpolationColors = colorBlend;

                // 57.2957795 is 180/π, converting radians to degrees; a phase of π/2 rotates the
                // gradient by 90 degrees.
                brush.RotateTransform(phase * 57.2957795f);

                graphics.FillPolygon(brush, leftArrow);
                graphics.FillPolygon(brush, rightArrow);

                IntPtr hIcon = bitmap.GetHicon();
                icon = Icon.FromHandle(hIcon);
                Console.WriteLine($"Creating recording icon with phase: {phase}");
                return icon;
            }
            catch (Exception ex)
            {
                LogError($"Error creating recording icon: {ex.Message}");
                return null;
            }
            finally
            {
                if (brush != null)
                {
                    brush.Dispose();
                }
                if (graphics != null)
                {
                    graphics.Dispose();
                }
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
            }
        }

        private void InitializeAnimation()
        {
            // Created stopped. HandleHotkey starts it and the stop paths stop it.
            animationTimer = new Timer();
            animationTimer.Interval = 16; // Update every 16ms (approximately 60 FPS)
            animationTimer.Tick += AnimationTimer_Tick;
        }

        /// <summary>
        /// Unregisters all three IDs and ignores the results, so calling it when keys are already
        /// unregistered is harmless.
        /// </summary>
        private void UnregisterHotKeys()
        {
            NativeMethods.UnregisterHotKey(Handle, HOTKEY_ID);
            NativeMethods.UnregisterHotKey(Handle, DISCARD_HOTKEY_ID);
            NativeMethods.UnregisterHotKey(Handle, ESCAPE_HOTKEY_ID);
        }

        /// <summary>
        /// Same white chevrons as the idle icon, with a 2 px diagonal stroke from the top-right
        /// (14,2) to the bottom-left (2,14). A new icon is created on every call.
        /// </summary>
        private Icon CreateDisabledIcon()
        {
            using (Bitmap bitmap = new Bitmap(16, 16))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                PointF[] leftArrow = new PointF[]
                {
                    new PointF(2, 2),
                    new PointF(2, 14),
                    new PointF(8, 8)
                };

                PointF[] rightArrow = new PointF[]
                {
                    new PointF(8, 2),
                    new PointF(8, 14),
                    new PointF(14, 8)
                };

                using (Brush whiteBrush = new SolidBrush(Color.White))
                {
                    graphics.FillPolygon(whiteBrush, leftArrow);
                    graphics.FillPolygon(whiteBrush, rightArrow);
                }

                using (Pen strikethroughPen = new Pen(Color.FromArgb(255, 255, 20, 147), 2.0f))
                {
                    graphics.DrawLine(strikethroughPen, 14, 2, 2, 14);
                }

                IntPtr hIcon = bitmap.GetHicon();
                return Icon.FromHandle(hIcon);
            }
        }

        /// <summary>
        /// ParseHotkeyConfig builds RegisterHotKey's modifiers from the MOD_ values.
        /// </summary>
        internal static class NativeMethods
        {
            /// <summary>
            /// Bit flags combined with OR into RegisterHotKey's modifier argument; for example,
            /// Control plus Alt is 0x0003.
            /// </summary>
            public const int MOD_CONTROL = 0x0002;
            public const int MOD_ALT = 0x0001;
            public const int MOD_SHIFT = 0x0004;
            public const int MOD_WIN = 0x0008;
            /// <summary>
            /// WndProc compares incoming messages with this value to recognise hotkey presses.
            /// </summary>
            public const int WM_HOTKEY = 0x0312;

            [DllImport("user32.dll", EntryPoint = "GetFocus")]
            public static extern IntPtr GetFocus();

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

            [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
            public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

            [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
            public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

            [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
            public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Refreshes apiKey and apiUrl from the file and sets the shared client's Authorization
        /// header per backend. The header is cleared for the external backend, which uses its own
        /// client, and for the local backend. For the remote API it is a bearer token when a key
        /// exists and cleared otherwise. Errors are only logged, leaving the previous values in
        /// place.
        /// </summary>
        private void ReloadConfiguration()
        {
            try
            {
                var config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(configPath));
                apiKey = config?.ApiKey ?? "";
                apiUrl = config?.ApiUrl ?? "https://api.openai.com/v1/audio/transcriptions";

                if (httpClient != null)
                {
                    if (config.UseExternalApi)
                    {
                        httpClient.DefaultRequestHeaders.Authorization = null;
                    }
                    else if (!config.UseLocalApi && !string.IsNullOrEmpty(apiKey))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = 
                            new AuthenticationHeaderValue("Bearer", apiKey);
                    }
                    else
                    {
                        httpClient.DefaultRequestHeaders.Authorization = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Error reloading configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// Frame i gets phase i·2π/200; for example, frame 50 gets π/2, a 90-degree rotation. A
        /// frame that fails to draw is left out, so the pool can hold fewer than 200 icons.
        /// </summary>
        private void CreateIconPool()
        {
            for (int i = 0; i < ICON_POOL_SIZE; i++)
            {
                Icon icon = CreateRecordingIcon((float)(i * (2 * Math.PI / ICON_POOL_SIZE)));
                if (icon != null)
                {
                    iconPool.Add(icon);
                    Console.WriteLine($"Icon {i} created and added to pool.");
                }
                else
                {
                    Console.WriteLine($"Failed to create icon {i}.");
                }
            }
        }

        /// <summary>
        /// Walks the pool backwards: the index is 199 − (n mod 200), so n = 0 gives icon 199, n =
        /// 199 gives icon 0, and n = 200 gives icon 199 again. The counter wraps at 3000, which is
        /// 15 full cycles, so the wrap causes no visible jump.
        /// </summary>
        private Icon GetNextIcon()
        {
            if (iconPool.Count > 0)
            {
                Icon nextIcon = iconPool[(ICON_POOL_SIZE-1) - (animationPhaseIndex % ICON_POOL_SIZE)];
                animationPhaseIndex++;
                if (animationPhaseIndex == 3000)
                    animationPhaseIndex = 0;
                return nextIcon;
            }
            return null;
        }

        /// <summary>
        /// Disposes the designer container when present, then lets the base form release its
        /// handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout: a 300×200 client area, a fixed single border, the title and the
        /// Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(300, 200);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = true;
            this.Text = "Spanreed";
            this.Load += new EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }
    }
}
