using System.Net;
using System.Net.Sockets;
using GustUI.Elements;
using GustUI.Resources;
using RalriTor;
using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests.Shell;

/// <summary>
/// The program, started the way Main starts it (data in a folder of its own, the control server on a free
/// loopback port), run frame by frame on the test's thread. One game for the whole collection: the
/// window and the graphics device are made once.
/// </summary>
public sealed class StudioFixture : IDisposable
{
    public StudioFixture()
    {
        // The data goes to a temporary folder of its own, so the user's own preferences and songs
        // are never touched.
        DataRoot = Directory.CreateTempSubdirectory("ralritor-test-").FullName;
        Environment.SetEnvironmentVariable("SELBEVEX_TELEMETRY", "0");
        Port = FreePort();
        // Options are read exactly as the command line reads them, then prepared as Main prepares
        // them.
        Assert.True(Program.ReadOptions(new[] { "--control-port", Port.ToString(), "--data", DataRoot }, out var dataRoot, out var error), error);
        Program.Prepare(dataRoot);
        Game = new RalriTorGame();
        // Ten frames let the first screen build before any test runs.
        Frames(10);
    }

    public RalriTorGame Game { get; }
    public string DataRoot { get; }
    public int Port { get; }

    public WindowElement Window => StaticResources.RootWindow;

    /// <summary>Runs <paramref name="count"/> frames.</summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Game.RunOneFrame();
    }

    /// <summary>Runs frames until <paramref name="done"/> holds, for at most a few seconds.</summary>
    public void FramesUntil(Func<bool> done, int maxFrames = 600)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
        {
            Game.RunOneFrame();
            // The 5 ms sleep gives background work, such as the control server and tasks, time to
            // move. 600 frames is at least 3 seconds.
            Thread.Sleep(5);
        }
        Assert.True(done(), "the program did not get there in " + maxFrames + " frames");
    }

    /// <summary>Waits for a task the game thread completes, running frames meanwhile.</summary>
    public T Await<T>(Task<T> task)
    {
        // These tasks complete on the game thread, so frames must keep running; blocking without
        // them would never finish.
        FramesUntil(() => task.IsCompleted);
        // GetResult rethrows the task's own exception, not an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>The first element named <paramref name="name"/> under <paramref name="root"/>.</summary>
    public static Element Find(Element root, string name)
    {
        if (root == null) return null;
        if (root.ElementName == name) return root;
        foreach (var child in root.Children.Items)
            if (Find(child, name) is { } hit) return hit;
        return null;
    }

    /// <summary>Points selbevex central's stand-in at a state folder of the test's own and switches it on.</summary>
    public Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService OwnCentralState()
    {
        // The state folder is set before the service is switched on.
        Environment.SetEnvironmentVariable(Selbevex.Services.Providers.SelbevexCentral.SelbevexCentralService.StateVariable,
            Directory.CreateTempSubdirectory("ralritor-central-").FullName);
        var central = ModuleStoreClient.Central!;
        ServiceHost.Registry.SetEnabled(central.Id, true);
        return central;
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the program can bind
        // it, though another process could take it first.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Game.Exit();
        Game.Dispose();
        try { Directory.Delete(DataRoot, true); } catch (IOException) { }
    }

    /// <summary>Posts a control request (a click unless <paramref name="path"/> says otherwise), which must answer ok, and runs two frames.</summary>
    public void Press(string body, string path = "click")
    {
        using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
        var posted = Await(http.PostAsync(path, new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json")));
        // The reply must report ok; a status code of 200 alone is not enough.
        Assert.Contains("\"ok\":true", Await(posted.Content.ReadAsStringAsync()));
        Frames(2);
    }

    /// <summary>A new empty song, as welcome › New project › Create makes it; an unsaved one before it is discarded.</summary>
    public void NewSong()
    {
        Game.NewFromTemplate(new SongTemplates.Template { Name = "Untitled" });
        Frames(2);
        // An unsaved song raises this prompt, and the test discards it.
        if (Find(Window, "unsavedChanges") != null) Press("{\"text\":\"Discard\"}");
        // Waits for the new song: one channel and the add-channel row shown.
        FramesUntil(() => Find(Window, "add-channel-row") != null && SongRepository.Song!.Channels.Count == 1);
    }
}

/// <summary>
/// Every class in "studio" shares this one fixture, and xUnit runs them one at a time.
/// </summary>
[CollectionDefinition("studio")]
public sealed class StudioCollection : ICollectionFixture<StudioFixture>
{
}
