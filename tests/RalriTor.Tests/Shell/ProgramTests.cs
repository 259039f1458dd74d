/*
 * Starts the built program as a child process with its own data folder and control port, and waits
 * for its control server to list the UI tree. It then asks the program to quit over HTTP and
 * checks for a zero exit code. A second test checks the command-line parser's refusals and the
 * options it stores.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using RalriTor;
using Xunit;

namespace RalriTor.Tests.Shell;

/// <summary>The program as it is started from the command line: its own process, window and control server.</summary>
[Collection("studio")]
public sealed class ProgramTests
{
    [Fact]
    public void StartsFromTheCommandLineAndQuitsCleanly()
    {
        string root = AppContext.BaseDirectory;
        while (root != null && !File.Exists(Path.Combine(root, "RalriTor.sln"))) root = Path.GetDirectoryName(root);
        Assert.NotNull(root);
        string program = Directory.GetFiles(Path.Combine(root, "002_RalriTor", "bin"), "ralritor.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        string data = Directory.CreateTempSubdirectory("ralritor-run-").FullName;
        // Spreads runs over ports 47000 to 48999 by process id: process 12345 gives 47345.
        int port = 47000 + Environment.ProcessId % 2000;

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "exec", program, "--control-port", port.ToString(), "--data", data }) start.ArgumentList.Add(arg);
        start.Environment["SELBEVEX_TELEMETRY"] = "0";
        using var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        // Both streams are read and dropped so the child never blocks on a full pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(10) };
            string tree = null;
            for (var wait = Stopwatch.StartNew(); tree == null && wait.Elapsed < TimeSpan.FromSeconds(90);)
            {
                try { tree = http.GetStringAsync("tree").Result; }
                catch (AggregateException) { Thread.Sleep(500); }
            }
            Assert.NotNull(tree);
            Assert.Contains("\"about\"", tree);

            var quit = http.PostAsync("action", new StringContent("{\"name\":\"quit\"}", Encoding.UTF8, "application/json")).Result;
            Assert.True(quit.IsSuccessStatusCode);
            Assert.True(process.WaitForExit(30_000), "the program did not exit");
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            // Kills the whole process tree if the program is still running, so a failed test
            // leaves no process behind.
            if (!process.HasExited) process.Kill(true);
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void CommandLineRefusesAPortOutOfRangeAndUnknownOptions()
    {
        Assert.False(Program.ReadOptions(new[] { "--control-port", "70000" }, out _, out var error));
        Assert.Contains("1 to 65535", error);
        Assert.False(Program.ReadOptions(new[] { "--colour" }, out _, out error));
        Assert.Contains("unknown option", error);
        Assert.True(Program.ReadOptions(new[] { "song.ezproj", "--hold-for-click", "--data", "/tmp/x" }, out var data, out _));
        Assert.Equal("/tmp/x", data);
        Assert.Equal("song.ezproj", StudioOptions.OpenSong);
        Assert.True(StudioOptions.HoldForClick);
        // ReadOptions set these shared static options, so they are reset for the other tests in
        // the collection.
        StudioOptions.OpenSong = "";
        StudioOptions.HoldForClick = false;
    }
}
