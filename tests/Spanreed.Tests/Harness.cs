using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;
using Newtonsoft.Json;
using Xunit;

namespace Spanreed.Tests
{
    /// <summary>
    /// Runs forms on one STA thread, one piece of work after another, as Program runs them on its
    /// main thread (Mono's WinForms posts every await back to the first UI thread). It answers
    /// the dialogs they open: each one is recorded as "caption: message" and closed, unless
    /// Answer takes care of it.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly List<string> dialogs = new List<string>();
        private static readonly Dictionary<Form, DateTime> answered = new Dictionary<Form, DateTime>();
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        /// <summary>
        /// Called on the dialog's thread; returns true when it has closed the dialog itself.
        /// </summary>
        public static Func<Form, bool> Answer;

        static Ui()
        {
            var ui = new Thread(() =>
            {
                foreach (Action next in work.GetConsumingEnumerable())
                {
                    next();
                }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            new Thread(Watch) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Points ApplicationData at a new empty folder and returns Spanreed's folder inside it.
        /// </summary>
        public static string NewConfigHome()
        {
            lock (dialogs)
            {
                dialogs.Clear();
            }
            Answer = null;
            string home = Path.Combine(Path.GetTempPath(), "spanreed-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            return Path.Combine(home, "PririVex", "Spanreed");
        }

        /// <summary>
        /// Writes config.json into Spanreed's folder, with the default hot keys where none are given.
        /// </summary>
        public static string WriteConfig(string folder, Form1.AppConfig config)
        {
            config.Hotkeys = config.Hotkeys ?? new Form1.HotkeysConfig
            {
                StartStop = new Form1.HotkeyConfig { Modifier = "Control", Key = "Space" },
                Discard = new Form1.HotkeyConfig { Modifier = "Control+Alt", Key = "Space" },
                Exit = new Form1.HotkeyConfig { Modifier = "Control+Alt", Key = "Escape" }
            };
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "config.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(config));
            return path;
        }

        /// <summary>
        /// Writes a 44.1 kHz mono WAV of a 440 Hz tone, named so that its device is called name,
        /// and returns its path.
        /// </summary>
        public static string WriteWav(string name, double seconds, float amplitude)
        {
            string folder = Path.Combine(Path.GetTempPath(), "spanreed-wav-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + ".wav");
            using (var writer = new WaveFileWriter(path, new WaveFormat(44100, 1)))
            {
                for (int i = 0; i < 44100 * seconds; i++)
                {
                    writer.WriteSample(amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 44100));
                }
            }
            return path;
        }

        public static string[] Dialogs
        {
            get
            {
                lock (dialogs)
                {
                    return dialogs.ToArray();
                }
            }
        }

        /// <summary>
        /// Queues body for the UI thread; the task ends with it.
        /// </summary>
        public static Task Start(Action body)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            work.Add(() =>
            {
                try
                {
                    body();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        /// <summary>
        /// Runs body on the UI thread and waits for it.
        /// </summary>
        public static void OnSta(Action body)
        {
            Task task = Start(body);
            Assert.True(task.Wait(60000), "The UI thread did not finish");
        }

        /// <summary>
        /// The X clipboard's text, read by another client as a paste would.
        /// </summary>
        public static string Clipboard(string replacement = null)
        {
            var xclip = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip",
                replacement == null ? "-o -selection clipboard" : "-i -selection clipboard")
            {
                UseShellExecute = false,
                RedirectStandardInput = replacement != null,
                RedirectStandardOutput = replacement == null
            });
            if (replacement != null)
            {
                xclip.StandardInput.Write(replacement);
                xclip.StandardInput.Close();
                return replacement;
            }
            string text = xclip.StandardOutput.ReadToEnd();
            xclip.WaitForExit();
            return text;
        }

        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what + "; dialogs: " + string.Join(" | ", Dialogs));
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A private field's value; target is the object, or the type for a static field.
        /// </summary>
        public static T Get<T>(object target, string name)
        {
            return (T)((target as Type) ?? target.GetType()).GetField(name, ANY).GetValue(target is Type ? null : target);
        }

        public static void Set(object target, string name, object value)
        {
            ((target as Type) ?? target.GetType()).GetField(name, ANY).SetValue(target is Type ? null : target, value);
        }

        /// <summary>
        /// Every form that has a window. Mono lists a form in OpenForms only once it is activated,
        /// so this goes through the windows that Mono's X11 driver knows.
        /// </summary>
        public static Form[] Forms()
        {
            var windows = Get<System.Collections.Hashtable>(typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd"), "windows");
            lock (windows)
            {
                return windows.Keys.Cast<IntPtr>().Select(Control.FromHandle).OfType<Form>().Distinct().ToArray();
            }
        }

        private static void Watch()
        {
            while (true)
            {
                Thread.Sleep(50);
                foreach (Form form in Forms())
                {
                    // A dialog that is still open a second after its answer (one that opened a
                    // message box while loading) is answered again.
                    if (!form.Modal || form.IsDisposed || !form.Visible ||
                        answered.TryGetValue(form, out DateTime last) && DateTime.Now - last < TimeSpan.FromSeconds(1))
                    {
                        continue;
                    }
                    answered[form] = DateTime.Now;
                    form.BeginInvoke(new Action(() =>
                    {
                        object message = form.GetType().GetField("msgbox_text", ANY)?.GetValue(form);
                        lock (dialogs)
                        {
                            dialogs.Add($"{form.Text}: {message}");
                        }
                        if (Answer == null || !Answer(form))
                        {
                            form.Close();
                        }
                    }));
                }
            }
        }
    }

    /// <summary>
    /// Spanreed started through Program.Main on the UI thread, with its tray menu and hot keys.
    /// </summary>
    internal sealed class App : IDisposable
    {
        public const int START_STOP = 1;
        public const int DISCARD = 2;
        public const int EXIT = 3;

        public readonly Form1 Form;
        private readonly Task main;

        private App(Form1 form, Task main)
        {
            Form = form;
            this.main = main;
        }

        public static App Start()
        {
            MethodInfo main = typeof(Form1).Assembly.GetType("Spanreed.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Task run = Ui.Start(() => main.Invoke(null, null));
            Form1 form = null;
            Ui.WaitFor(() => (form = Find()) != null, "Form1");
            form.Invoke(new Action(() => { }));
            return new App(form, run);
        }

        /// <summary>
        /// The Form1 whose construction has finished.
        /// </summary>
        private static Form1 Find()
        {
            return Ui.Forms().OfType<Form1>().FirstOrDefault(f => !f.IsDisposed && Ui.Get<object>(f, "animationTimer") != null);
        }

        /// <summary>
        /// Starts Spanreed with config.json set to config and a WAV device playing a loud tone.
        /// </summary>
        public static App Start(Form1.AppConfig config)
        {
            Environment.SetEnvironmentVariable("WAVEIN_DEVICES", Ui.WriteWav("tone", 10, 0.8f));
            Ui.WriteConfig(Ui.NewConfigHome(), config);
            return Start();
        }

        public bool IsRecording => Ui.Get<bool>(Form, "isRecording");

        public bool IsBusy => Ui.Get<bool>(Form, "isRecording") || Ui.Get<bool>(Form, "isRecordingProcessed");

        public string TempWavPath => Ui.Get<string>(Form, "tempWavPath");

        public long RecordedBytes
        {
            get
            {
                string path = TempWavPath;
                return path != null && File.Exists(path) ? new FileInfo(path).Length : 0;
            }
        }

        /// <summary>
        /// Records a little over a second with the start/stop hot key and waits for its processing.
        /// </summary>
        public void Record()
        {
            string previous = TempWavPath;
            Hotkey(START_STOP);
            // 44.1 kHz 16-bit mono is 88200 bytes a second, past the 44-byte header.
            Ui.WaitFor(() => TempWavPath != previous && RecordedBytes > 44 + 88200, "a second of audio");
            Hotkey(START_STOP);
            Ui.WaitFor(() => !IsBusy, "the processing");
        }

        /// <summary>
        /// Posts WM_HOTKEY with the hot key's id to Form1's window, as the user32 stand-in does.
        /// </summary>
        public void Hotkey(int id)
        {
            X11.PostMessage(Form.Handle, 0x0312, id);
        }

        /// <summary>
        /// Clicks a tray menu item, following the path of item texts.
        /// </summary>
        public void Click(params string[] path)
        {
            Form.Invoke(new Action(() => MenuItem(path).PerformClick()));
        }

        public ToolStripMenuItem MenuItem(params string[] path)
        {
            ToolStripItemCollection items = Ui.Get<NotifyIcon>(Form, "trayIcon").ContextMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems;
            }
            return item;
        }

        public void Dispose()
        {
            Ui.WaitFor(() => !IsBusy, "the recording to end");
            Form.Invoke(new Action(() => Form.Close()));
            Assert.True(main.Wait(20000), "Program.Main did not return");
        }
    }

    /// <summary>
    /// Sends the ClientMessage that Mono's X11 driver turns into a posted window message.
    /// </summary>
    internal static class X11
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ClientMessage
        {
            public int Type;
            public IntPtr Serial;
            public int SendEvent;
            public IntPtr Display;
            public IntPtr Window;
            public IntPtr MessageType;
            public int Format;
            public IntPtr Hwnd;
            public IntPtr Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public IntPtr Unused;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage message);

        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);

        private static readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

        public static void PostMessage(IntPtr hwnd, int message, int wParam)
        {
            var e = new ClientMessage
            {
                Type = 33,
                Window = hwnd,
                MessageType = XInternAtom(display, "_SWF_PostMessageAtom", false),
                Format = 32,
                Hwnd = hwnd,
                Message = (IntPtr)message,
                WParam = (IntPtr)wParam
            };
            XSendEvent(display, hwnd, false, IntPtr.Zero, ref e);
            XFlush(display);
        }
    }

    /// <summary>
    /// A transcription service on 127.0.0.1 that records each request and answers Status with
    /// {"text": Text}.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        public sealed class Request
        {
            public string Path;
            public string Authorization;
            public string Body;
        }

        public readonly string Url;
        public readonly List<Request> Requests = new List<Request>();
        public HttpStatusCode Status = HttpStatusCode.OK;
        public string Text = "hello from the server";
        private readonly HttpListener listener = new HttpListener();

        public FakeServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Count
        {
            get
            {
                lock (Requests)
                {
                    return Requests.Count;
                }
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                lock (Requests)
                {
                    Requests.Add(new Request
                    {
                        Path = context.Request.Url.AbsolutePath,
                        Authorization = context.Request.Headers["Authorization"],
                        Body = System.Text.Encoding.GetEncoding(28591).GetString(body.ToArray())
                    });
                }
                byte[] answer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { text = Text }));
                context.Response.StatusCode = (int)Status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
