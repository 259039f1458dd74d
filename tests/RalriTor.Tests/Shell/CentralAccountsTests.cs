/*
 * Drives several accounts against one shared central state from the running program, switching
 * between them by signing in again. It covers buddy requests, presence, messages and unread
 * counts, and publishing, installing and reviewing a pack. It also covers the refusals for an
 * unknown name, an empty message and an unlicensed paid pack, and the sign-in dialog. Each test
 * gets a fresh state folder in the constructor and signs out in Dispose. Calls that finish on the
 * game thread are waited on with Await, which runs frames meanwhile.
 */
using System.IO.Compression;
using System.Text.Json;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using Microsoft.Xna.Framework.Input;
using RalriTor;
using RalriTor.Data;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using Xunit;

namespace RalriTor.Tests.Shell;

/// <summary>
/// selbevex central's stand-in as the running program joins it, with several accounts in one shared state:
/// buddies, reviews and the store between them, and the sign-in dialog taking the name on Enter.
/// </summary>
[Collection("studio")]
public sealed class CentralAccountsTests : IDisposable
{
    private readonly StudioFixture studio;
    private readonly SelbevexCentralService central;

    public CentralAccountsTests(StudioFixture studio)
    {
        this.studio = studio;
        // OwnCentralState points the service at a fresh temporary folder, so accounts and buddies
        // from earlier tests do not carry over.
        central = studio.OwnCentralState();
    }

    /// <summary>
    /// ContinueWith gives a task that completes even if sign-out fails, so Dispose does not throw.
    /// </summary>
    public void Dispose() => studio.Await(central.SignOutAsync().ContinueWith(_ => 0));

    /// <summary>Signs in as <paramref name="name"/> the way the sign-in dialog does once the name is confirmed.</summary>
    private string SignIn(string name)
    {
        var session = studio.Await(central.Authenticator.BeginSignInAsync());
        // The pasted name becomes the display name of the account that signs in, and that
        // account's id is returned.
        session.PastedValue = name;
        Assert.True(studio.Await(central.Authenticator.PollAsync(session)).Success);
        return central.Account!.Id;
    }

    [Fact]
    public void ABuddyRequestIsAcceptedPresenceShowsAndAMessageToastsAndIsReadAndASecondIsDeclined()
    {
        // Each sign-in replaces the current account, so after this line the third account is
        // signed in and sends the first request.
        string bea = SignIn("Bea Test"), cy = SignIn("Cy Test"), al = SignIn("Al Test");
        // The name is given in lower case and the request still arrives: the recipient later sees
        // two incoming requests.
        studio.Await(central.RequestBuddyAsync("bea test").ContinueWith(_ => 0));
        SignIn("Cy Test");
        studio.Await(central.RequestBuddyAsync("Bea Test").ContinueWith(_ => 0));

        SignIn("Bea Test");
        var live = BuddyHost.Live;
        studio.FramesUntil(() => live.Incoming.Count == 2);
        // AnswerAsync and SendAsync yield null on success and a message otherwise.
        Assert.Null(studio.Await(live.AnswerAsync(al, true)));
        Assert.Null(studio.Await(live.AnswerAsync(cy, false)));
        live.PulseSoon();
        studio.FramesUntil(() => live.Find(al) is { Where.Online: true });
        // The declined requester is not listed as a buddy at all.
        Assert.Null(live.Find(cy));

        SignIn("Al Test");
        studio.FramesUntil(() => live.Find(bea) is { Where.Online: true });
        Assert.Null(studio.Await(live.SendAsync(bea, "hello Bea")));

        SignIn("Bea Test");
        // The message must both raise the unread count to 1 and show as a toast with the sender's
        // name before it.
        studio.FramesUntil(() => live.Find(al)?.Unread == 1 && Shows(studio.Window, "Al Test: hello Bea"));
        studio.Await(live.OpenAsync(al).ContinueWith(_ => 0));
        Assert.Equal(0, live.Find(al)!.Unread);
        Assert.Equal("hello Bea", Assert.Single(live.Thread(al)).Text());
        live.Close();
        live.PulseSoon();
        // After another pulse the count is still 0, so opening the thread marked it read in the
        // shared state, not only locally.
        studio.FramesUntil(() => live.HasPulsed && live.Find(al)?.Unread == 0);
    }

    [Fact]
    public void AnotherAccountInstallsAFreePublishedPackAndReviewsItAndTheRatingFollows()
    {
        SignIn("Al Test");
        var zip = ContentPack(out var packId);
        var published = studio.Await(PublishContentPackModal.PublishAsync(central, "tones.zip", zip, "Al Tones", "tones", 0m));
        Assert.True(published.Ok, published.Error);
        string flc = published.Flc!;
        // The author's own review of the pack is refused.
        Assert.False(studio.Await(ModuleStoreClient.SaveReviewAsync(flc, 5, "mine", "", 1)).Ok);

        SignIn("Bea Test");
        var row = Assert.Single(studio.Await(ModuleStoreClient.CatalogueAsync()), r => r.Flc == flc);
        Assert.Equal("Al Test", row.Author!.Name);
        var listing = new ModuleRef { ProductCode = flc, Name = row.Name!, AuthorName = row.Author.Name };
        var installed = studio.Await(ModuleStoreClient.InstallWithOutcomeAsync(
            new ModuleRequirement(listing, ModuleResolutionState.Missing, new ModuleStoreFacts { Flc = flc, InCatalogue = true }, false, "not-installed")));
        Assert.Null(installed.Failure);
        Assert.NotNull(InstalledContentPacks.Current.Find(packId));

        // Fetches the ratings afresh on each call, so every check sees the latest state.
        ModuleRatingRow Rating() => studio.Await(ModuleStoreClient.RatingsAsync())[flc];
        Assert.True(studio.Await(ModuleStoreClient.SaveReviewAsync(flc, 4, "Clean", "", 1)).Ok);
        Assert.Equal((4.0, 1), (Rating().Average, Rating().Count));
        // A second review by the same account replaces the first: the count stays 1 and the
        // average follows the new score of 2.
        Assert.True(studio.Await(ModuleStoreClient.SaveReviewAsync(flc, 2, "Clean, thin", "", 1)).Ok);
        Assert.Equal((2.0, 1), (Rating().Average, Rating().Count));
        Assert.Equal("Clean, thin", studio.Await(ModuleStoreClient.ReviewsAsync(flc, 10))!.Mine!.Title);
        Assert.True(studio.Await(ModuleStoreClient.DeleteReviewAsync(flc)).Ok);
        Assert.Equal(0, Rating().Count);
    }

    [Fact]
    public void ARequestToAnUnknownNameAnEmptyMessageAndAPaidPackEndAsTheCodeSays()
    {
        SignIn("Bea Test");
        SignIn("Al Test");
        var unknown = Assert.Throws<InvalidOperationException>(() => central.RequestBuddyAsync("Nobody Here").GetAwaiter().GetResult());
        Assert.Contains("Nobody called \"Nobody Here\"", unknown.Message);
        // Waits for the buddy host's first pulse before trying to send.
        studio.FramesUntil(() => BuddyHost.Live.HasPulsed);
        Assert.Equal("Write something first.", studio.Await(BuddyHost.Live.SendAsync(central.Account!.Id, "   ")));

        var paid = studio.Await(PublishContentPackModal.PublishAsync(central, "paid.zip", ContentPack(out _), "Paid Tones", "", 3m));
        SignIn("Bea Test");
        // An account other than the publisher downloads the pack priced at 3 and is refused.
        var refused = Assert.Throws<ModuleStoreRefusedException>(() => central.DownloadModuleAsync(paid.Flc!, 1).GetAwaiter().GetResult());
        Assert.Contains("no licence", refused.Message);
    }

    [Fact]
    public void TheSignInDialogTakesTheNameWhenItIsConfirmedNotWhileItIsTyped()
    {
        ServiceSignInDialog.Open(studio.Window, central, () => { });
        studio.FramesUntil(() => StudioFixture.Find(studio.Window, "paste") is TextFieldElement);
        var field = (TextFieldElement)StudioFixture.Find(studio.Window, "paste");
        foreach (char c in "Probe") field.Type(c);
        // Typing alone, even with 3.5 seconds of frames after it, must not complete the sign-in.
        var until = DateTime.UtcNow.AddSeconds(3.5);
        while (DateTime.UtcNow < until) studio.Frames(1);
        Assert.False(central.HasSignIn);

        foreach (char c in " Tester") field.Type(c);
        // Enter confirms, and the whole typed name, including the part after the pause, becomes
        // the display name.
        field.HandleKey(Keys.Enter, false, false);
        studio.FramesUntil(() => central.HasSignIn);
        Assert.Equal("Probe Tester", central.Account!.DisplayName);
    }

    /// <summary>Whether a text element under <paramref name="root"/> says <paramref name="text"/>, as a toast does.</summary>
    private static bool Shows(Element root, string text)
        => root is TextElement shown && shown.Text == text || root.Children.Items.Any(child => Shows(child, text));

    /// <summary>A content pack of one short wave, as a zip with its manifest.</summary>
    private static byte[] ContentPack(out Guid packId)
    {
        using var stream = new MemoryStream();
        // A wave buffer of 244 zero bytes, apart from the RIFF tag written at its start.
        var wave = new byte[44 + 200];
        "RIFF"u8.CopyTo(wave);
        var manifest = ContentPackWriter.Write(stream, new ContentPackManifest { Name = "Tones" },
            [new ContentPackEntry { Item = new ContentItem { Name = "Tone", Format = "wav" }, Bytes = wave }]);
        // The manifest returned by the writer carries the pack id, which the install test looks up
        // afterwards.
        packId = manifest.Id;
        return stream.ToArray();
    }
}
