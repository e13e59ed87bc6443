using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Spanreed.Tests
{
    public class StartTests
    {
        [Fact]
        public void AnEmptyConfigFolderGetsTheDefaults()
        {
            string folder = Ui.NewConfigHome();
            Environment.SetEnvironmentVariable("WAVEIN_DEVICES", null);

            using (App.Start())
            {
                JObject config = JObject.Parse(File.ReadAllText(Path.Combine(folder, "config.json")));
                Assert.True((bool)config["UseLocalApi"]);
                Assert.Equal("large", (string)config["ModelSize"]);
                Assert.Equal("Space", (string)config["Hotkeys"]["StartStop"]["Key"]);
                Assert.Equal("Control+Alt", (string)config["Hotkeys"]["Discard"]["Modifier"]);
                Assert.Equal("Escape", (string)config["Hotkeys"]["Exit"]["Key"]);
            }
            Assert.Empty(Ui.Dialogs);
        }

        [Fact]
        public void AConfigWhoseBackendLacksItsSettingsOpensConfigure()
        {
            Ui.WriteConfig(Ui.NewConfigHome(), new Form1.AppConfig { UseExternalApi = true, ExternalApiUrl = "http://127.0.0.1:9" });

            using (App.Start())
            {
                Assert.Contains("Configuration: ", Ui.Dialogs);
            }
        }

        [Fact]
        public void ASecondStartWhileTheMutexIsHeldShowsTheNoticeAndReturns()
        {
            Ui.NewConfigHome();
            Type program = typeof(Form1).Assembly.GetType("Spanreed.Program");

            using (var mutex = new Mutex(true, "SpanreedApplicationMutex"))
            {
                Assert.True(Ui.Start(() => program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null)).Wait(20000));
                mutex.ReleaseMutex();
            }
            // The second launch's handle would end with its process; here it is closed by hand so
            // that later starts create the mutex anew.
            Ui.Get<Mutex>(program, "mutex").Close();

            Assert.Equal(new[] { "Application Running: Another instance of Spanreed is already running." }, Ui.Dialogs);
        }
    }
}
