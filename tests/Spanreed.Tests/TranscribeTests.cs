using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Spanreed.Tests
{
    public class TranscribeTests
    {
        private static string[] History()
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "PririVex", "Spanreed", "transcription_log.txt");
            return File.ReadAllLines(log);
        }

        private static double Seconds(string line)
        {
            return double.Parse(Regex.Match(line, @"([0-9.,]+) seconds").Groups[1].Value, CultureInfo.CurrentCulture);
        }

        [Fact]
        public void SpeachesGetsTheWavAndModelAndTheTextIsLoggedAndPasted()
        {
            using (var server = new FakeServer { Text = "first words" })
            // The saved OpenAI key must not reach the local server.
            using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url, ModelSize = "small", ApiKey = "sk-test" }))
            {
                app.Record();

                FakeServer.Request request = server.Requests.Single();
                Assert.Equal("/v1/audio/transcriptions", request.Path);
                Assert.Null(request.Authorization);
                Assert.Contains("Content-Type: audio/wav", request.Body);
                Assert.Contains("RIFF", request.Body);
                Assert.Contains("Systran/faster-whisper-small", request.Body);
                string[] history = History();
                Assert.StartsWith("Total Recording Time:", history[0]);
                Assert.Equal("first words", history[3]);
                double first = Seconds(history[2]);
                Assert.InRange(first, 0.9, 3);
                Assert.Equal("first words", Ui.Clipboard());

                server.Text = "second words";
                app.Record();

                history = History();
                Assert.Equal("second words", history[3]);
                // Each figure is rounded to a tenth on its own.
                Assert.InRange(Seconds(history[0]) - first - Seconds(history[2]), -0.15, 0.15);
                Assert.Contains("first words", history.Skip(4));
            }
        }

        [Fact]
        public void TheExternalServerGetsBasicCredentialsAndNothingWithoutAPassword()
        {
            var config = new Form1.AppConfig { UseLocalApi = false, UseExternalApi = true, ExternalApiUsername = "ann", ExternalApiPassword = "pw", ModelSize = "tiny" };
            using (var server = new FakeServer())
            {
                config.ExternalApiUrl = server.Url;
                using (App app = App.Start(config))
                {
                    app.Record();

                    FakeServer.Request request = server.Requests.Single();
                    Assert.Equal("/v1/audio/transcriptions", request.Path);
                    Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("ann:pw")), request.Authorization);
                    Assert.Contains("Content-Type: application/octet-stream", request.Body);
                    Assert.Contains("Systran/faster-whisper-tiny", request.Body);

                    config.ExternalApiPassword = "";
                    Ui.WriteConfig(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "PririVex", "Spanreed"), config);
                    app.Record();

                    Assert.Equal(1, server.Count);
                    Assert.Contains("Error: Error during external transcription: External API username and password are required", Ui.Dialogs);
                }
            }
        }

        [Fact]
        public void OpenAIGetsTheMp3WithTheKeyAndAnUnauthorizedAnswerOpensConfigure()
        {
            using (var server = new FakeServer())
            using (App app = App.Start(new Form1.AppConfig { UseLocalApi = false, ApiKey = "sk-test", ApiUrl = server.Url + "/v1/audio/transcriptions" }))
            {
                app.Record();

                FakeServer.Request request = server.Requests.Single();
                Assert.Equal("/v1/audio/transcriptions", request.Path);
                Assert.Equal("Bearer sk-test", request.Authorization);
                Assert.Contains("Content-Type: audio/mpeg", request.Body);
                Assert.Contains(".mp3", request.Body);
                Assert.DoesNotContain("RIFF", request.Body);
                Assert.Contains("whisper-1", request.Body);
                Assert.DoesNotContain("Configuration: ", Ui.Dialogs);

                server.Status = HttpStatusCode.Unauthorized;
                app.Record();

                Assert.Contains("Configuration: ", Ui.Dialogs);
            }
        }

        [Fact]
        public void AnEmptyAnswerLogsThatTheRecordingWasEmptyAndPastesNothing()
        {
            Ui.Clipboard("untouched");
            using (var server = new FakeServer { Text = " " })
            using (App app = App.Start(new Form1.AppConfig { UseLocalApi = true, LocalApiUrl = server.Url }))
            {
                app.Record();

                Assert.Equal(1, server.Count);
                Assert.Contains(History(), line => line.EndsWith("Recording was empty - no transcription to process"));
                Assert.DoesNotContain(History(), line => line.StartsWith("Total Recording Time:"));
                Assert.Equal("untouched", Ui.Clipboard());
            }
        }
    }
}
