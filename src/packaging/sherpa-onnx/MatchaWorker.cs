/*
 * Runs as a console process that reads one JSON request per line from standard input, synthesizes
 * speech with the native sherpa-onnx offline TTS library using a Matcha model, and reports each
 * step as a JSON line on standard output. Main handles "speak", "play" and "cancel" under the gate
 * lock and passes jobs to a background worker through a one-slot queue. A new speak cancels the
 * active job and drops any job still waiting. The worker builds the engine once, renders each job
 * to a 16-bit mono WAV, reports it, then waits for a "play" request before playing it. The gate
 * lock guards the active job and the current player, which both threads share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class MatchaWorker
{
    /// <summary>
    /// Generate's callback returns 0 once the job is stale and 1 otherwise.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Progress(IntPtr samples, int count, float progress, IntPtr arg);

    private const string Dll = "sherpa-onnx-c-api.dll";
    private static readonly object gate = new object();
    private static readonly object outputGate = new object();
    /// <summary>
    /// Capacity one means at most one job waits; Main empties the slot under gate before each Add,
    /// so Add never meets a full queue.
    /// </summary>
    private static readonly BlockingCollection<Job> queue = new BlockingCollection<Job>(1);
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Used only on the worker thread, so it needs no lock.
    /// </summary>
    private static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();
    /// <summary>
    /// The most recently queued job, read and written under gate; the worker clears it only if it
    /// still points at the job just finished.
    /// </summary>
    private static Job active;
    /// <summary>
    /// The SoundPlayer now playing, kept so that StopLocked can stop it from the input thread.
    /// </summary>
    private static SoundPlayer player;
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SherpaOnnxCreateOfflineTts(ref Config config);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxDestroyOfflineTts(IntPtr tts);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SherpaOnnxOfflineTtsGenerateWithConfig(IntPtr tts, IntPtr text, ref Generation config, Progress callback, IntPtr arg);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(IntPtr audio);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SherpaOnnxGetVersionStr();

    private static long Now()
    {
        // Milliseconds since the Unix epoch, the same scale as a request's "expires" value.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    private static bool Stale(Job job)
    {
        // A job is stale once cancelled or once its expiry time has passed; the worker re-checks
        // this at each stage.
        return job.cancelled || job.expires <= Now();
    }

    private static void Send(object message)
    {
        // The lock keeps worker and input-thread messages from interleaving on one line; the flush
        // makes each line visible to the reader at once.
        lock (outputGate)
        {
            Console.Out.WriteLine(new JavaScriptSerializer().Serialize(message));
            Console.Out.Flush();
        }
    }

    private static IntPtr Utf8(string value, List<IntPtr> allocations)
    {
        // The appended NUL makes a C string; the caller frees the buffer through the allocations
        // list.
        byte[] bytes = Encoding.UTF8.GetBytes(value + "\0");
        IntPtr pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        allocations.Add(pointer);
        return pointer;
    }

    private static IntPtr Create()
    {
        // The structs below are laid out field by field to match the native API, so a different
        // runtime would be refused here rather than handed misread structs.
        if (Marshal.PtrToStringAnsi(SherpaOnnxGetVersionStr()) != "1.13.8") throw new Exception("runtime version");
        List<IntPtr> allocations = new List<IntPtr>();
        try
        {
            Config config = new Config();
            config.model.threads = 2;
            config.model.provider = Utf8("cpu", allocations);
            config.model.matcha.acoustic = Utf8("model/model-steps-3.onnx", allocations);
            config.model.matcha.vocoder = Utf8("model/vocos-16khz-univ.onnx", allocations);
            config.model.matcha.lexicon = Utf8("model/lexicon.txt", allocations);
            config.model.matcha.tokens = Utf8("model/tokens.txt", allocations);
            config.model.matcha.data = Utf8("model/espeak-ng-data", allocations);
            config.model.matcha.noise = 0.667f;
            config.model.matcha.length = 1.0f;
            config.rules = Utf8("model/phone-zh.fst,model/date-zh.fst,model/number-zh.fst", allocations);
            config.sentences = 1;
            config.silence = 1.0f;
            // All path strings are freed in the finally block once creation returns, whether or
            // not it succeeded.
            IntPtr tts = SherpaOnnxCreateOfflineTts(ref config);
            if (tts == IntPtr.Zero) throw new Exception("model initialization");
            return tts;
        }
        finally
        {
            foreach (IntPtr allocation in allocations) Marshal.FreeHGlobal(allocation);
        }
    }

    private static byte[] Generate(IntPtr engine, Job job)
    {
        List<IntPtr> allocations = new List<IntPtr>();
        IntPtr result = IntPtr.Zero;
        try
        {
            Generation config = new Generation();
            config.sid = 0;
            config.speed = 0.9f;
            config.silence = 1.0f;
            // This delegate is passed to native code; the KeepAlive after the call stops it from
            // being collected while generation is still running.
            Progress progress = delegate { return Stale(job) ? 0 : 1; };
            result = SherpaOnnxOfflineTtsGenerateWithConfig(engine, Utf8(job.text, allocations), ref config, progress, IntPtr.Zero);
            GC.KeepAlive(progress);
            // Audio finished for a job that went stale is discarded as null; the finally block
            // still frees the native result.
            if (Stale(job)) return null;
            if (result == IntPtr.Zero) throw new Exception("synthesis");
            Audio audio = (Audio)Marshal.PtrToStructure(result, typeof(Audio));
            // 7,900,000 samples at 16,000 Hz is about 494 seconds, and it keeps the byte sizes
            // written below within int range.
            if (audio.count <= 0 || audio.count > 7900000 || audio.rate != 16000) throw new Exception("audio size");
            job.rate = audio.rate;
            float[] source = new float[audio.count];
            Marshal.Copy(audio.samples, source, 0, audio.count);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // This is a 44-byte PCM header: RIFF size is 36 plus data bytes, mono, 16-bit. For
                // example, 16,000 samples give 32,000 data bytes and a RIFF size of 32,036.
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + audio.count * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(audio.rate); writer.Write(audio.rate * 2);
                writer.Write((short)2); writer.Write((short)16); writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(audio.count * 2);
                // Samples are scaled and clamped. For example, 1.2 becomes 39,320.4 and clamps to
                // 32,767, while -0.5 becomes -16,383.5 and truncates to -16,383.
                foreach (float value in source) { float s = value * 32767; writer.Write((short)Math.Max(-32768, Math.Min(32767, s))); }
                return stream.ToArray();
            }
        }
        finally
        {
            if (result != IntPtr.Zero) SherpaOnnxDestroyOfflineTtsGeneratedAudio(result);
            foreach (IntPtr allocation in allocations) Marshal.FreeHGlobal(allocation);
        }
    }

    private static void StopLocked()
    {
        // Callers must hold gate. Setting the signal wakes any wait in Work so that it sees the
        // cancellation at once.
        if (active != null) { active.cancelled = true; active.signal.Set(); }
        if (player != null) player.Stop();
    }

    private static void Work()
    {
        IntPtr engine = IntPtr.Zero;
        try
        {
            // The engine is built before any job is taken; "ready" reports how long loading took.
            Stopwatch uptime = Stopwatch.StartNew(); engine = Create(); Send(new { op = "ready", ms = uptime.ElapsedMilliseconds });
            foreach (Job job in queue.GetConsumingEnumerable())
            {
                bool played = false;
                try
                {
                    // A job can expire or be cancelled while it sits in the queue.
                    if (Stale(job)) { Send(new { op = "done", id = job.id, ok = true, stale = true }); continue; }
                    Stopwatch generation = Stopwatch.StartNew();
                    // Only these two fixed phrases are cached.
                    bool cacheEligible = job.text == "语音播报已开启" || job.text == "语音试听，当前门店播报正常";
                    string key = job.text;
                    byte[] wave = null;
                    // On a cache hit Generate is skipped, so job.rate stays 0; the next lines fall
                    // back to 16,000.
                    bool hit = cacheEligible && cache.TryGetValue(key, out wave);
                    if (!hit) wave = Generate(engine, job);
                    if (Stale(job)) { Send(new { op = "done", id = job.id, ok = true, stale = true }); continue; }
                    if (wave == null) throw new Exception("no audio");
                    if (job.rate <= 0) job.rate = 16000;
                    // The length comes from the data bytes after the 44-byte header. For example,
                    // a 32,044-byte wave at 16,000 Hz gives 32,000 × 1000 / 32,000 = 1,000 ms.
                    long duration = (wave.Length - 44) * 1000L / Math.Max(1, job.rate * 2);
                    // Entries over one megabyte are not stored.
                    if (cacheEligible && wave.Length <= 1000000) cache[key] = wave;
                    Send(new { op = "audio", id = job.id, cached = hit, ms = generation.ElapsedMilliseconds, durationMs = duration, wav = job.includeWave ? Convert.ToBase64String(wave) : null });
                    // Waits up to 45 seconds for a matching "play" request or a cancel to set the
                    // signal. Without play set, the job ends as stale.
                    job.signal.WaitOne(45000);
                    if (Stale(job) || !job.play) { Send(new { op = "done", id = job.id, ok = true, stale = true }); continue; }
                    using (MemoryStream stream = new MemoryStream(wave))
                    using (SoundPlayer current = new SoundPlayer(stream))
                    {
                        // The stream is loaded before taking gate, so the lock is held only
                        // briefly.
                        current.Load();
                        lock (gate)
                        {
                            // Re-checking under gate closes the gap between the wait and Play. A
                            // cancel either lands before this check or finds player set and stops
                            // it.
                            if (Stale(job)) { Send(new { op = "done", id = job.id, ok = true, stale = true }); continue; }
                            player = current; played = true; current.Play();
                            Send(new { op = "playing", id = job.id });
                        }
                        // Clears the earlier play signal so the wait below ends only on a new
                        // signal, or after the duration plus 100 ms, capped at 40 seconds.
                        job.signal.Reset();
                        if (!Stale(job)) job.signal.WaitOne((int)Math.Min(40000, duration + 100));
                        lock (gate) { current.Stop(); player = null; }
                    }
                    // Audio longer than 40,000 ms is cut off by the capped wait, so it is reported
                    // as not ok.
                    Send(new { op = "done", id = job.id, ok = duration <= 40000, played = played });
                }
                catch
                {
                    // Any failure for one job is reported, and the loop goes on with the next job.
                    Send(new { op = "done", id = job.id, ok = false, played = played });
                }
                finally { lock (gate) { if (active == job) active = null; player = null; job.signal.Dispose(); } }
            }
        }
        catch
        {
            // Reached if engine creation or the queue loop itself fails; the worker then stops for
            // good.
            Send(new { op = "fatal" });
        }
        finally
        {
            if (engine != IntPtr.Zero) SherpaOnnxDestroyOfflineTts(engine);
            cache.Clear();
        }
    }

    private static void Main()
    {
        // Both streams use UTF-8 without a byte order mark.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        Thread worker = new Thread(Work); worker.IsBackground = true; worker.Start();
        try
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // An oversized line, an unknown op or an invalid speak ends the loop, and the
                // finally block then shuts the worker down.
                if (line.Length > 20000) break;
                var request = json.Deserialize<Dictionary<string, object>>(line);
                string op = Convert.ToString(request["op"]);
                lock (gate)
                {
                    if (op == "cancel") { StopLocked(); continue; }
                    if (op == "play")
                    {
                        // Play applies only to the current job, matched by id, and only while it
                        // is not stale.
                        if (active != null && active.id == Convert.ToInt32(request["id"]) && !Stale(active)) { active.play = true; active.signal.Set(); }
                        continue;
                    }
                    if (op != "speak") break;
                    int id = Convert.ToInt32(request["id"]), sid = Convert.ToInt32(request["sid"]); string text = Convert.ToString(request["text"]); long expires = Convert.ToInt64(request["expires"]);
                    // Only speaker 0 is accepted. Text must be non-blank, at most 2,000 characters
                    // and free of NUL, and the expiry may be at most 125 seconds ahead.
                    if (sid != 0 || string.IsNullOrWhiteSpace(text) || text.Length > 2000 || text.IndexOf('\0') >= 0 || expires > Now() + 125000) break;
                    StopLocked();
                    // A job still waiting in the queue is removed, reported as stale, and its
                    // event is disposed, because the worker will never see it.
                    Job replaced; if (queue.TryTake(out replaced)) { Send(new { op = "done", id = replaced.id, ok = true, stale = true }); replaced.signal.Dispose(); }
                    active = new Job { id = id, sid = sid, text = text, expires = expires, includeWave = request.ContainsKey("includeWave") && Convert.ToBoolean(request["includeWave"]) }; queue.Add(active);
                }
            }
        }
        catch { }
        finally { lock (gate) StopLocked(); queue.CompleteAdding(); worker.Join(2000); }
    }

    /// <summary>
    /// The flags are volatile because the input thread sets them while the worker reads them. The
    /// signal wakes the worker for play, for cancel and during playback.
    /// </summary>
    private sealed class Job
    {
        public int id, sid, rate; public string text; public long expires; public volatile bool cancelled, play; public bool includeWave;
        public readonly ManualResetEvent signal = new ManualResetEvent(false);
    }

    /// <summary>
    /// Mirrors the native generated-audio result: a sample pointer, a sample count and a sample
    /// rate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Audio { public IntPtr samples; public int count; public int rate; }
    /// <summary>
    /// Only the Matcha fields and common settings are filled; every other model struct stays
    /// zeroed, but each must still be present so the field offsets match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Config { public Model model; public IntPtr rules; public int sentences; public IntPtr fars; public float silence; }
    [StructLayout(LayoutKind.Sequential)] private struct Model { public Vits vits; public int threads; public int debug; public IntPtr provider; public Matcha matcha; public Kokoro kokoro; public Kitten kitten; public Zipvoice zipvoice; public Pocket pocket; public Supertonic supertonic; }
    /// <summary>
    /// Passed by reference for each generation; the reference-audio and extra fields stay zero
    /// here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Generation { public float silence, speed; public int sid; public IntPtr referenceAudio; public int referenceLength, referenceRate; public IntPtr referenceText; public int steps; public IntPtr extra; }
    [StructLayout(LayoutKind.Sequential)] private struct Vits { public IntPtr model, lexicon, tokens, data; public float noise, noiseW, length; public IntPtr dict; }
    [StructLayout(LayoutKind.Sequential)] private struct Matcha { public IntPtr acoustic, vocoder, lexicon, tokens, data; public float noise, length; public IntPtr dict; }
    [StructLayout(LayoutKind.Sequential)] private struct Kokoro { public IntPtr model, voices, tokens, data; public float length; public IntPtr dict, lexicon, lang; }
    [StructLayout(LayoutKind.Sequential)] private struct Kitten { public IntPtr model, voices, tokens, data; public float length; }
    [StructLayout(LayoutKind.Sequential)] private struct Zipvoice { public IntPtr tokens, encoder, decoder, vocoder, data, lexicon; public float feat, shift, rms, guidance; }
    [StructLayout(LayoutKind.Sequential)] private struct Pocket { public IntPtr flow, main, encoder, decoder, conditioner, vocab, scores; public int cache; }
    [StructLayout(LayoutKind.Sequential)] private struct Supertonic { public IntPtr duration, text, vector, vocoder, config, indexer, style; }
}
