using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Spanreed.Tests
{
    public class RecordTests
    {
        [Fact]
        public void TheStartHotKeyRecordsTheMicrophoneAndShowsItsLevels()
        {
            using (var server = new FakeServer())
            using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url }))
            {
                app.Hotkey(App.START_STOP);

                // 44.1 kHz 16-bit mono is 88200 bytes a second, past the 44-byte header.
                Ui.WaitFor(() => app.RecordedBytes > 44 + 88200 / 2, "half a second of audio");
                var window = Ui.Get<WaveFormWindow>(app.Form, "waveFormWindow");
                float loudest = (float)window.Invoke(new Func<float>(() => Ui.Get<Queue<float>>(window, "audioLevels").Max()));
                Assert.True(window.Visible);
                Assert.True(loudest > 0.5f, $"loudest level {loudest}");
                Assert.True(app.IsRecording);

                app.Hotkey(App.DISCARD);
            }
        }

        [Fact]
        public void DiscardAndExitDeleteTheRecordingSendNothingAndLetTheNextStartWork()
        {
            using (var server = new FakeServer())
            using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url }))
            {
                foreach (int hotkey in new[] { App.DISCARD, App.EXIT })
                {
                    app.Hotkey(App.START_STOP);
                    Ui.WaitFor(() => app.RecordedBytes > 44, "recording");
                    string wav = app.TempWavPath;

                    app.Hotkey(hotkey);
                    Ui.WaitFor(() => !app.IsBusy, "the discard");
                    Assert.False(File.Exists(wav));
                }
                Assert.Equal(0, server.Count);
            }
        }

        [Fact]
        public void ARecordingStopsByItselfAtTheLongestDuration()
        {
            Ui.Set(typeof(Form1), "MAX_RECORD_DURATION_MS", 600);
            try
            {
                using (var server = new FakeServer())
                using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url }))
                {
                    app.Hotkey(App.START_STOP);
                    Ui.WaitFor(() => app.IsRecording, "the start");
                    Ui.WaitFor(() => !app.IsBusy, "the stop");
                    Assert.Equal(1, server.Count);
                }
            }
            finally
            {
                Ui.Set(typeof(Form1), "MAX_RECORD_DURATION_MS", 600000);
            }
        }
    }
}
