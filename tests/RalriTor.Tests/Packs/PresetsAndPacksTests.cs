/*
 * Covers presets and packs end to end: saving a trigger-FX code through the preset browser,
 * playing an SFZ item from an installed content pack, and turning a song into a loop-pack source.
 * It also places a loop from a built pack, lists a preset pack and imports a Vital bank. Tests
 * build small songs with Played, which gives a device its own channel and a one-bar pattern, and
 * measure rendered audio with Hz against sine waves made by Wav. The browser and publish tests use
 * the shared studio window and close the modals they open.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using GustUI.Elements;
using GustUI.Elements.InputElements;
using GustUI.TraitValues;
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Audio;
using Selbevex.Core;
using Xunit;

namespace RalriTor.Tests.Packs;

/// <summary>Presets and packs: trigger-FX presets, SFZ items, pack loops, loop-pack sources, preset-pack listings, Vital imports.</summary>
[Collection("studio")]
public sealed class PresetsAndPacksTests
{
    private readonly StudioFixture studio;

    public PresetsAndPacksTests(StudioFixture studio) => this.studio = studio;

    // A mono 16-bit WAV of a sine at hz, a second long.
    private static byte[] Wav(double hz, int rate = 22050)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Header fields follow the standard PCM WAV layout: a RIFF size of 36 plus the data size,
        // a 16-byte fmt chunk for one channel of 16-bit samples, a byte rate of rate*2 and a block
        // align of 2; at the default 22050 the data chunk holds 44100 bytes and the RIFF size is
        // 44136.
        w.Write("RIFF"u8); w.Write(36 + rate * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(rate * 2);
        // One second of samples at amplitude 12000, well inside the 16-bit range.
        for (int i = 0; i < rate; i++) w.Write((short)(12000 * Math.Sin(2 * Math.PI * hz * i / rate)));
        return stream.ToArray();
    }

    // The strongest frequency between two times, counted by rising zero crossings.
    private static double Hz(short[] pcm, double from, double to, int rate = 44100)
    {
        int crossings = 0;
        // Starts one past the window's first sample so pcm[i - 1] exists, and counts only
        // negative-to-nonnegative steps, one per sine cycle; for example 77 crossings across 0.05
        // to 0.4 s give 77 / 0.35 = 220 Hz.
        for (int i = (int)(from * rate) + 1; i < (int)(to * rate); i++)
            if (pcm[i - 1] < 0 && pcm[i] >= 0) crossings++;
        // A silent stretch has no crossings and yields exactly 0.
        return crossings / (to - from);
    }

    private static Channel Played(Song song, ChainDevice device, params float[] pitches)
    {
        // Position is the current channel count, which places the new channel after those already
        // in the song.
        var channel = new Channel { Name = device.Name, Position = song.Channels.Count };
        channel.Chain.Add(device);
        var pattern = new Pattern { Name = "riff", LengthBars = 1 };
        // Each pitch becomes one note a beat after the last, 0.9 beats long so neighbours never
        // overlap; with no pitches the pattern stays empty.
        for (int i = 0; i < pitches.Length; i++)
            pattern.Notes.Add(new Note { Pitch = pitches[i], StartBeats = i, LengthBeats = 0.9 });
        song.Patterns.Add(pattern);
        // The clip plays the pattern from bar 0 for one bar.
        channel.Clips.Add(new LoopClip { Bar = 0, LengthBars = 1, PatternId = pattern.Id });
        song.Channels.Add(channel);
        return channel;
    }

    [Fact]
    public void TheBrowsersSaveKeepsAShortCodeCutToTheDialogsLengthAsATriggerFx()
    {
        var song = new Song();
        var device = InstrumentCatalog.All.First(e => e.Name == "EQ").BuildDevice();
        // No pitches are given, since only the channel and device matter to the browser.
        var channel = Played(song, device);
        PresetBrowserModal.Open(studio.Window, song, channel, device, new EditHistory(song));
        studio.Frames(2);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{studio.Port}/") };
        // Buttons are clicked by element name through the fixture's "click" endpoint.
        studio.Await(http.PostAsync("click", new StringContent("{\"name\":\"preset-save\"}", Encoding.UTF8, "application/json")));
        var dialog = StudioFixture.Find(studio.Window, "device-preset-save-dialog");
        ((TextFieldElement)StudioFixture.Find(dialog, "name")).Text = "Wide tilt";
        ((TextFieldElement)StudioFixture.Find(dialog, "tfx-code")).Text = "wtilts";
        studio.Await(http.PostAsync("click", new StringContent("{\"name\":\"Save\"}", Encoding.UTF8, "application/json")));
        PresetBrowserModal.Close();

        // The typed "wtilts" is six lowercase letters; finding the code "WTIL" shows it is cut to
        // four and upper-cased.
        Assert.Contains(TfxSlotFactory.TfxPresets(PresetLibrary.AllPresets()), p => p.Code == "WTIL" && p.Name == "Wide tilt");  // the dialog promises 4 characters
    }

    [Fact]
    public void AnSfzItemWiredIntoAPlayerWithAFontOfItsOwnPlaysItsRegionsOverThePacksWavs()
    {
        // Three regions: the low wave covers c3 to b3 rooted at c4, the high wave covers c4 to c6
        // rooted at a4 and loops, and a third on key 30 names a wave the pack does not carry.
        var sfz = "<group> volume=-3\n<region> sample=low.wav lokey=c3 hikey=b3 pitch_keycenter=c4\n"
            + "<region> sample=high.wav lokey=c4 hikey=c6 pitch_keycenter=a4 loop_mode=loop_continuous\n"
            + "<region> sample=gone.wav key=30\n";
        using var zip = new MemoryStream();
        // The pack holds the SFZ text and the two waves, each a second of sine from Wav; written
        // supplies the pack and item Ids that the item component needs.
        var written = ContentPackWriter.Write(zip, new ContentPackManifest { Name = "Tones" },
        [
            new ContentPackEntry { Item = new ContentItem { Name = "keys", Format = "sfz" }, Bytes = Encoding.UTF8.GetBytes(sfz) },
            new ContentPackEntry { Item = new ContentItem { Name = "low", Format = "wav" }, Bytes = Wav(261.63) },
            new ContentPackEntry { Item = new ContentItem { Name = "high", Format = "wav" }, Bytes = Wav(440) },
        ]);
        InstalledContentPacks.Current.InstallZip("Tones.zip", zip.ToArray());
        // The "content.item" component points at the SFZ item by pack and item Id, and its
        // "content" port is wired into the player's.
        var item = ModuleRegistry.NewComponent("content.item");
        (item.ContentPackId, item.ContentItemId) = (written.Id, written.Items[0].Id);
        var player = ModuleRegistry.NewComponent("gen.soundfont");
        player.SoundFontId = Guid.NewGuid();  // the font of a channel made by dropping an .sf2: the wired item wins
        var device = new ChainDevice { Name = "SFZ", Kind = ChainDeviceKind.Instrument, Components = [item, player] };
        device.Wires.Add(new Wire { FromModuleId = item.Id, FromPortId = "content", ToModuleId = player.Id, ToPortId = "content" });
        var song = new Song();
        // Notes 57, 72 and 30 fall on successive beats, one for each region.
        Played(song, device, 57, 72, 30);

        var pcm = SongRender.ToPcmAsync(song).GetAwaiter().GetResult();

        // The expected ranges follow from the roots: 261.63 Hz moved down three semitones is 220
        // Hz, and 440 Hz moved up three semitones is about 523 Hz.
        Assert.InRange(Hz(pcm.Left, 0.05, 0.4), 215, 225);      // a3 on the low wave, rooted at c4
        Assert.InRange(Hz(pcm.Left, 0.55, 0.9), 518, 528);      // c5 on the high wave, rooted at a4
        Assert.Equal(0, Hz(pcm.Left, 1.05, 1.4));               // the region whose wave the pack lacks stays silent
    }

    [Fact]
    public void TheFirstPackGroupMakesTheSongALoopPackSource()
    {
        var song = new Song { Name = "Grooves" };
        var history = new EditHistory(song);

        // AddGroupEdit is run through the history so Undo can take it back; its out value is not
        // needed here.
        history.Do(LoopPackBuild.AddGroupEdit(song, "drums", out _));
        // Adding the first group marks the song as a pack source named after the song, and Undo
        // removes that mark again.
        Assert.Equal("Grooves", song.PackSource?.Name);
        history.Undo();
        Assert.Null(song.PackSource);
    }

    [Fact]
    public void APlacedPackLoopBringsTheWavesItsDrumsPick()
    {
        var source = new Song { Name = "Kit" };
        // Four bytes per frame for 4000 frames: each frame gets one sine sample in its first two
        // bytes and zeros in the other two.
        var pcm = new byte[4 * 4000];
        for (int i = 0; i < 4000; i++)
            BitConverter.GetBytes((short)(12000 * Math.Sin(i / 5.0))).CopyTo(pcm, 4 * i);
        source.WaveBank.Entries.Add(new WaveBankEntry { Name = "hit", Pcm = pcm });
        // This song is made a pack source directly, before its first group is added.
        source.PackSource = new PackSource { Name = "Kit" };
        new EditHistory(source).Do(LoopPackBuild.AddGroupEdit(source, "drums", out _));
        var drums = Played(source, new ChainDevice { Name = "Drums", Kind = ChainDeviceKind.Instrument, Components = [ModuleRegistry.NewComponent("drum.capacitor")] },
            CapacitorModule.FirstNote);
        // Setting the drum channel's ParentId to the group's Id makes it a member of that group.
        drums.ParentId = LoopPackBuild.GroupsOf(source)[0].Id;
        var pack = LoopPackBuild.Plan(source).Pack!;

        var song = new Song();
        // Places the manifest's first loop at position 0 in an empty song; a null plan comes with
        // an error string, which the assertion below reports.
        var place = LoopPackImport.Plan(song, pack.Manifest, pack.PackSong, pack.Manifest.Loops[0].Id, 0, out var error);
        Assert.True(place is not null, error);
        new EditHistory(song).Do(place);

        var rendered = SongRender.ToPcmAsync(song).GetAwaiter().GetResult();
        // A left sample above 1000 in magnitude within the first 4000 shows the hit's wave came
        // along with the placed loop.
        Assert.Contains(rendered.Left.Take(4000), s => Math.Abs((int)s) > 1000);

        // An installed-pack index that does not read is not written over by the next install.
        var folder = Directory.CreateTempSubdirectory("loop-packs-").FullName;
        // Each call writes the pack afresh, so the second install sees the new manifest Id set
        // below.
        byte[] PackFile() { using var file = new MemoryStream(); LoopPackFile.Write(file, pack); return file.ToArray(); }
        var first = new InstalledLoopPacks(folder).Install("kit.ezlp", PackFile(), null);
        // A fresh Id makes the second file a different pack from the first.
        pack.Manifest.Id = Guid.NewGuid();
        var packs = new InstalledLoopPacks(folder);
        // Opening index.json with FileShare.None keeps any other open of that file from succeeding
        // while the stream lives, so the second install must fail with an IOException.
        using (new FileStream(Path.Combine(folder, "index.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => packs.Install("kit2.ezlp", PackFile(), null));
        // A new reader over the folder still finds the first pack, so the failed install left the
        // index as it was.
        Assert.NotNull(new InstalledLoopPacks(folder).Find(first.Id));
    }

    [Fact]
    public void APresetPackListsWithoutACategory()
    {
        var device = InstrumentCatalog.All.First(e => e.Name == "EQ").BuildDevice();
        var preset = DevicePresets.SavePreset(new Song(), device, "Air", "", "");
        PublishModuleModal.ShowPresetPack(studio.Window, preset.TargetTypeId, "EQ", [preset], "", device);
        studio.Frames(3);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{studio.Port}/") };
        // The page tree is fetched over HTTP and searched for the category prompt; the modal is
        // closed before asserting, so a failure does not leave it open for the next test.
        bool refused = studio.Await(http.GetStringAsync("tree")).Contains("Pick a category.");
        PublishModuleModal.Close();

        Assert.False(refused);
        var bundle = PresetPackExport.Write([preset], new PresetPackExport.Target(preset.TargetTypeId, "EQ", "", 0, false), "Air", "", null).Bytes!;
        Assert.Single(ModuleBundle.Read(bundle).Presets);  // the store reads a pack that carries no module

        // A module's listing has a category box: its suggestion list goes when the dialog closes.
        PublishModuleModal.Show(studio.Window, ModuleLibrary.LibraryDefinitions().First(d => d.Name == "Bifrost"), new Song(), 1);
        studio.Frames(2);
        var chevron = StudioFixture.Find(studio.Window, "category-chevron");
        // The chevron reacts to mouse release, so that trait is the one fired.
        chevron.FindTrait<GustUI.Traits.OnMouseRelease>().Fire(new ClickEventArgs { Element = chevron });
        studio.Frames(2);
        Assert.NotNull(StudioFixture.Find(studio.Window, "category-suggestions"));
        PublishModuleModal.Close();
        // Closing the dialog must also remove the suggestion list from the window.
        Assert.Null(StudioFixture.Find(studio.Window, "category-suggestions"));
    }

    [Fact]
    public void AVitalBanksPresetsAreFiledUnderItsImportFolder()
    {
        using var bank = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive; disposing the writer and
        // then the archive writes the entry into the stream.
        using (var zip = new ZipArchive(bank, ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(zip.CreateEntry("Pluck.vital").Open()))
            entry.Write("{\"preset_name\":\"Pluck\",\"preset_style\":\"Keys\",\"settings\":{\"osc_1_on\":1}}");
        // Rewound so the converter reads the archive from its start.
        bank.Position = 0;
        var presets = new List<Preset>();

        VitalBankConverter.ConvertBank(bank, "Factory", presets.Add);

        // Assert.Single both checks that exactly one preset came out and returns it for the folder
        // check.
        Assert.True(PresetFolders.IsImported(Assert.Single(presets)));
    }
}
