/*
 * Starts the built MatchaWorker.exe under mono as a child process in a fresh temporary folder and
 * drives it through redirected standard input and output, one JSON object per line. Tests send
 * requests with Send or Speak, read events with Next, and finish with Close. Dispose kills a
 * worker that is still running and then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// The built worker under mono, started as the announcement app starts it, in a fresh folder with the
// stand-in model and the stand-in sound device from stubs/.
public sealed class Worker : IDisposable
{
    /// <summary>
    /// Five levels above the test output folder, used as the root for the stubs and for the
    /// packaged worker.
    /// </summary>
    private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public readonly string folder = Directory.CreateTempSubdirectory("matcha-").FullName;
    public readonly Process process;

    public Worker(bool model = true)
    {
        // Writes the model into the folder before the worker starts; with model: false the folder
        // stays empty.
        if (model) Process.Start("/usr/bin/python3", new[] { Path.Combine(root, "stubs/make_model.py"), folder }).WaitForExit();
        string exe = Path.Combine(root, "src/packaging/sherpa-onnx/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/MatchaWorker.exe");
        // UTF-8 without a byte order mark keeps a BOM from being prepended to the first JSON line
        // sent.
        ProcessStartInfo start = new ProcessStartInfo("mono", exe) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false) };
        start.Environment["ALSA_CONFIG_PATH"] = Path.Combine(root, "stubs/asound.conf");
        process = Process.Start(start);
    }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    public void Speak(int id, string text, bool includeWave = false, long expiresIn = 60000)
    {
        // Expiry is an absolute Unix time in milliseconds, so a negative expiresIn sends a request
        // that has already expired.
        long expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + expiresIn;
        Send(new JsonObject { ["op"] = "speak", ["id"] = id, ["sid"] = 0, ["text"] = text, ["expires"] = expires, ["includeWave"] = includeWave }.ToJsonString());
    }

    // The next event, or null once the worker has closed its output.
    public JsonNode Next()
    {
        var line = process.StandardOutput.ReadLineAsync();
        // Fails the test rather than hanging if no line arrives within 30 s.
        Assert.True(line.Wait(30000), "no answer from the worker");
        return line.Result == null ? null : JsonNode.Parse(line.Result);
    }

    public JsonNode Next(string op)
    {
        JsonNode message = Next();
        Assert.Equal(op, (string)message["op"]);
        return message;
    }

    public void Close()
    {
        // Closing standard input is the worker's end of input; it must then exit on its own.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(10000), "the worker did not exit");
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        Directory.Delete(folder, true);
    }
}
