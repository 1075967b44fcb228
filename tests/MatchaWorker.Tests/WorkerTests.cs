/*
 * Checks the worker's line protocol end to end. At start it must send ready, or fatal when there
 * is no model; speak requests then produce audio events, and done events report through ok, stale
 * and played how each job ended. Other tests cover caching, playback into played.raw, jobs ended
 * by cancel, by a newer speak or by expiry, and requests that end the worker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

public class WorkerTests
{
    private const string Enabled = "语音播报已开启", Trial = "语音试听，当前门店播报正常", Order = "您有新的订单";

    private static void AssertDone(JsonNode done, int id, bool ok, bool stale, bool played)
    {
        Assert.Equal("done", (string)done["op"]);
        Assert.Equal(id, (int)done["id"]);
        Assert.Equal(ok, (bool)done["ok"]);
        // A missing stale or played field counts as false.
        Assert.Equal(stale, done["stale"] != null && (bool)done["stale"]);
        Assert.Equal(played, done["played"] != null && (bool)done["played"]);
    }

    private static string Play(int id) => "{\"op\":\"play\",\"id\":" + id + "}";

    [Fact]
    public void StartSaysReadyOrFatalWithoutModel()
    {
        using (Worker worker = new Worker()) Assert.True((long)worker.Next("ready")["ms"] >= 0);
        using (Worker worker = new Worker(model: false)) worker.Next("fatal");
    }

    [Fact]
    public void SpeakGivesA16kMonoWavWhoseDataGivesTheDuration()
    {
        using Worker worker = new Worker();
        worker.Next("ready");
        worker.Speak(1, Enabled, includeWave: true);
        JsonNode audio = worker.Next("audio");
        Assert.Equal(1, (int)audio["id"]);
        Assert.False((bool)audio["cached"]);
        byte[] wav = Convert.FromBase64String((string)audio["wav"]);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // Canonical 44-byte WAV header: channels at 22, sample rate at 24, byte rate at 28 (16000
        // Hz × 1 channel × 2 bytes = 32000), bits per sample at 34 and data size at 40.
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(32000, BitConverter.ToInt32(wav, 28));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        int data = BitConverter.ToInt32(wav, 40);
        Assert.Equal(wav.Length - 44, data);
        // At 32000 bytes per second, 48000 data bytes give 1500 ms.
        long duration = data * 1000L / 32000;
        Assert.Equal(duration, (long)audio["durationMs"]);

        worker.Speak(2, Order);
        // The new speak ends the unplayed job 1 as stale. The new audio carries no wav because
        // includeWave was left false.
        AssertDone(worker.Next(), 1, true, true, false);
        audio = worker.Next("audio");
        Assert.Null(audio["wav"]);
        Assert.NotEqual(duration, (long)audio["durationMs"]);
    }

    [Fact]
    public void TextOutsideTheLexiconEndsNotOk()
    {
        using Worker worker = new Worker();
        worker.Next("ready");
        worker.Speak(1, "鑫");
        AssertDone(worker.Next(), 1, false, false, false);
    }

    [Fact]
    public void OnlyTheFixedPromptsAreCached()
    {
        using Worker worker = new Worker();
        worker.Next("ready");
        int id = 0;
        foreach (string text in new[] { Trial, Trial, Enabled, Order, Order })
        {
            worker.Speak(++id, text);
            // From the second speak on, the previous unplayed job is ended first, so its done
            // arrives before the audio.
            if (id > 1) worker.Next("done");
            // Only id 2, the repeat of Trial, is cached; the repeat of Order at id 5 is not.
            Assert.Equal(id == 2, (bool)worker.Next("audio")["cached"]);
        }
    }

    [Fact]
    public void PlaySendsTheWavToTheSoundDevice()
    {
        using Worker worker = new Worker();
        worker.Next("ready");
        worker.Speak(1, Trial, includeWave: true);
        // Play is sent before the audio event is read, yet playing and a played done still follow.
        worker.Send(Play(1));
        byte[] wav = Convert.FromBase64String((string)worker.Next("audio")["wav"]);
        worker.Next("playing");
        AssertDone(worker.Next(), 1, true, false, true);
        // The file is read only after the worker has exited. Its bytes must be a non-empty prefix
        // of the PCM data that follows the header.
        worker.Close();
        byte[] played = File.ReadAllBytes(Path.Combine(worker.folder, "played.raw"));
        Assert.InRange(played.Length, 1, wav.Length - 44);
        Assert.True(played.SequenceEqual(wav.Skip(44).Take(played.Length)));
    }

    [Fact]
    public void CancelReplaceAndExpiryEndTheJob()
    {
        using Worker worker = new Worker();
        worker.Next("ready");
        worker.Speak(1, Order);
        worker.Next("audio");
        // A play for id 2 while job 1 waits does not start playback. The sleep lets the play be
        // read before cancel, which ends job 1 as stale and unplayed.
        worker.Send(Play(2));
        Thread.Sleep(500);
        worker.Send("{\"op\":\"cancel\"}");
        AssertDone(worker.Next(), 1, true, true, false);

        worker.Speak(2, Order);
        worker.Next("audio");
        // Job 3 has already expired: job 2 ends as stale, and then job 3 ends as stale with no
        // audio.
        worker.Speak(3, Order, expiresIn: -1000);
        AssertDone(worker.Next(), 2, true, true, false);
        AssertDone(worker.Next(), 3, true, true, false);

        // Thirty repeats make playback long enough for cancel to arrive midway. The job ends as
        // played, not stale, well before half its duration.
        worker.Speak(4, string.Concat(Enumerable.Repeat(Order, 30)));
        worker.Send(Play(4));
        long duration = (long)worker.Next("audio")["durationMs"];
        worker.Next("playing");
        Stopwatch playing = Stopwatch.StartNew();
        worker.Send("{\"op\":\"cancel\"}");
        AssertDone(worker.Next(), 4, true, false, true);
        Assert.True(playing.ElapsedMilliseconds < duration / 2, "playback was not stopped");
    }

    [Fact]
    public void ARefusedRequestEndsTheWorker()
    {
        // Each request gets a fresh worker, which must close its output and exit within 10 s.
        foreach (string request in new[] { "{\"op\":\"speak\",\"id\":1,\"sid\":1,\"text\":\"" + Order + "\",\"expires\":0}",
                                           "{\"op\":\"speak\",\"id\":1,\"sid\":0,\"text\":\" \",\"expires\":0}",
                                           "{\"op\":\"stop\"}", "not json" })
        {
            using Worker worker = new Worker();
            worker.Next("ready");
            worker.Send(request);
            Assert.Null(worker.Next());
            Assert.True(worker.process.WaitForExit(10000));
        }
    }
}
