/*
 * Starts Spanreed through the harness with a 10-second, 0.8-amplitude tone WAV as its microphone
 * and a FakeServer as its local API, then drives it with posted hot keys. The tests check that
 * recording fills the temporary WAV and the level queue, that discard and exit delete the file and
 * send nothing, and that the duration cap stops a recording by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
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
                // Max runs on the window's thread through Invoke, so the queue is read on the UI
                // thread rather than the test thread.
                float loudest = (float)window.Invoke(new Func<float>(() => Ui.Get<Queue<float>>(window, "audioLevels").Max()));
                Assert.True(window.Visible);
                // The tone peaks at 0.8, so a loudest level above 0.5 shows that the levels follow
                // the input.
                Assert.True(loudest > 0.5f, $"loudest level {loudest}");
                Assert.True(app.IsRecording);

                // Discarding ends the recording without a request, so App.Dispose, which waits for
                // IsBusy to clear, can close Spanreed.
                app.Hotkey(App.DISCARD);
            }
        }

        [Fact]
        public void DiscardAndExitDeleteTheRecordingSendNothingEvenWhenStartIsPressedDuringThemAndLetTheNextStartWork()
        {
            using (var server = new FakeServer())
            using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url }))
            {
                foreach (int hotkey in new[] { App.DISCARD, App.EXIT })
                {
                    app.Hotkey(App.START_STOP);
                    Ui.WaitFor(() => app.RecordedBytes > 44, "recording");
                    // The path is taken before the discard because the check below is that this
                    // very file is gone.
                    string wav = app.TempWavPath;

                    app.Hotkey(hotkey);
                    // A start/stop press during the discard's animation must not send the audio.
                    app.Hotkey(App.START_STOP);
                    Ui.WaitFor(() => !app.IsBusy, "the discard");
                    Assert.False(File.Exists(wav));
                }
                Assert.Equal(0, server.Count);
            }
        }

        [Fact]
        public void ARecordingStopsByItselfAtTheLongestDurationAlsoAfterADiscardOrAMicrophoneIsChosen()
        {
            // Lowers Form1's static cap to 1.5 s for this test; the finally block sets it back to
            // 600000 so later tests in the same process record with that cap.
            Ui.Set(typeof(Form1), "MAX_RECORD_DURATION_MS", 1500);
            try
            {
                using (var server = new FakeServer())
                using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url }))
                {
                    // A discarded second does not count toward the next recording's cap.
                    app.Hotkey(App.START_STOP);
                    Ui.WaitFor(() => app.RecordedBytes > 44 + 88200, "a second of audio");
                    app.Hotkey(App.DISCARD);
                    Ui.WaitFor(() => !app.IsBusy, "the discard");

                    foreach (bool chosen in new[] { false, true })
                    {
                        if (chosen)
                        {
                            // "tone" is the device name taken from the WAV file name that
                            // App.Start puts in WAVEIN_DEVICES.
                            app.Click("Select Microphone", "tone");
                        }
                        app.Hotkey(App.START_STOP);
                        Ui.WaitFor(() => app.IsRecording, "the start");
                        Ui.WaitFor(() => !app.IsBusy, "the stop");

                        // The kept WAV holds the cap's 1.5 s: 88200 bytes a second at 44.1 kHz
                        // 16-bit mono.
                        using (var wav = new WaveFileReader(app.TempWavPath))
                        {
                            // At 1.5 s the audio is 132300 bytes, a ratio of 1.5; the range allows
                            // 0.3 s either way, that is 105840 to 158760 bytes.
                            Assert.InRange(wav.Length / 88200.0, 1.2, 1.8);
                        }
                    }
                    // Only the two capped recordings reach the server; the discarded second adds
                    // no request.
                    Assert.Equal(2, server.Count);
                }
            }
            finally
            {
                Ui.Set(typeof(Form1), "MAX_RECORD_DURATION_MS", 600000);
            }
        }
    }
}
