/*
 * Imports whole projects through ReaperImportService and checks what reaches the song, together
 * with the notes the import leaves. The cases cover folders, clips, tempo, markers, lanes and
 * sends, converted plugin states, instrument matching, missing media and damaged input. Projects
 * are put together as text by the ReaperInputs helpers, with plugin states packed by KhsState and
 * audio made by Wav and Flac. ImportPicked gives the importer an in-memory set of files as though
 * the user had chosen them, while the other tests call Import directly.
 */
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Reaper;
using Selbevex.Services;
using Selbevex.Services.Providers.Reaper;
using Xunit;
using static RalriTor.Tests.Reaper.ReaperInputs;

namespace RalriTor.Tests.Reaper;

public class ReaperImportJobsTests
{
    /// <summary>
    /// A folder track with two children, a tempo change to 140 BPM, one marker, a volume envelope
    /// on Keys, two MIDI items with the same notes, a wave item in an Audio folder and a track that
    /// receives an aux send.
    /// </summary>
    private static readonly string Band = Project(
        "  MARKER 1 4 \"Verse\" 0 0 1\n  <TEMPOENVEX\n    PT 0 120 1\n    PT 8 140 1\n  >\n" +
        Track("Band", "", "1 1") +
        Track("Keys", "  <VOLENV2\n    ACT 1 -1\n    PT 0 1 0\n    PT 4 0.5 1\n  >\n" +
            Item(2, 2, Midi(3840, (60, 0, 960), (64, 960, 960)), "chords") + Item(6, 2, Midi(3840, (60, 0, 960), (64, 960, 960)))) +
        Track("Drums", Item(0, 0.5, "<SOURCE WAVE\n  FILE \"Audio/loop.wav\"\n>\n"), "2 -1") +
        Track("Verb", "  AUXRECV 1 0 0.5 0 0 0 0 0 0 -1:U 0 -1 ''\n"));

    private static ReaperImportResult ImportPicked(string rpp, params string[] audio)
    {
        // The project sits under proj/, so its relative media paths resolve inside that folder.
        var files = new Dictionary<string, byte[]> { ["proj/test.rpp"] = Encoding.UTF8.GetBytes(rpp) };
        // Every picked audio path gets the same Wav(24000) bytes.
        foreach (var path in audio) files[path] = Wav(24000);
        // Files lists what the importer may read and ReadFile serves it from the dictionary;
        // reading a path outside the set would throw KeyNotFoundException.
        return new ReaperImportService().Import(new SongImportRequest
        {
            FileName = "proj/test.rpp", Files = files.Keys.ToList(), ReadFile = p => files[p],
        });
    }

    [Fact]
    public void ImportsTracksFoldersItemsTempoMarkersLanesAndSends()
    {
        var result = ImportPicked(Band, "proj/Audio/loop.wav");
        var song = result.Song;
        Channel Named(string name) => song.Channels.Single(c => c.Name == name);

        // Four tracks are counted, while the master channel is added apart from them with a
        // negative Position.
        Assert.Equal(4, result.Tracks);
        Assert.Equal(Named("Band").Id, Named("Keys").ParentId);
        Assert.Equal(Named("Band").Id, Named("Drums").ParentId);
        Assert.Null(Named("Verb").ParentId);
        Assert.True(song.Channels.Single(c => c.IsMaster).Position < 0);

        // Two MIDI items with the same notes share one pattern.
        Assert.Equal((2, 1, 1), (result.MidiClips, result.SharedPatterns, song.Patterns.Count));
        Assert.Equal(2, song.Patterns[0].Notes.Count);
        Assert.Equal(192, Named("Keys").Clips[0].StartTick); // 2 s at 120 BPM is bar 2
        // One audio clip and one wave-bank sample, which holds the loop's 24000 frames.
        Assert.Equal((1, 1), (result.AudioClips, result.Samples));
        Assert.Equal(24000, song.WaveBank.Entries[0].Frames);
        Assert.Equal(song.WaveBank.Entries[0].Id, Named("Drums").Clips[0].Sample!.EntryId);

        // The song keeps the first tempo; the later change to 140 BPM cannot be kept and is
        // reported as a lost note.
        Assert.Equal((120, 4, 4), (song.Bpm, song.BeatsPerBar, song.BeatUnit));
        Assert.Contains(result.Notes, n => n.Lost && n.Text.Contains("140 BPM at bar 5"));
        // With 192 ticks to a bar, as the clip check above shows, tick 384 is the start of the
        // third bar.
        Assert.Equal(("Verse", 384), (song.Markers.Single().Name, song.Markers.Single().Tick));

        var lane = Named("Keys").AutomationLanes.Single();
        Assert.Equal(1, result.Lanes);
        // The volume lane is bound to the Gain component of the channel's last device.
        Assert.Equal(Named("Keys").Chain.Last().Components.Single(c => c.Name == "Gain").Id, lane.ModuleInstanceId);
        // The two values come in the order of the envelope's points, and the second point takes
        // the step shape.
        Assert.Equal([0.25f, 0.125f], lane.Points.Select(p => p.Value));
        Assert.Equal(AutomationShape.Step, lane.Points[1].Shape);

        Assert.Equal(1, result.Sends);
        // Keys' one send goes to Verb, and that target is marked as a return channel.
        Assert.Equal(Named("Verb").Id, Named("Keys").Sends.Single().TargetChannelId);
        Assert.True(Named("Verb").IsReturn);

        // Serializing, reading back and serializing again must give the same text, so the imported
        // song holds nothing the serializer cannot carry.
        var json = SongSerializer.Serialize(song);
        Assert.Equal(json, SongSerializer.Serialize(SongSerializer.Deserialize(json)!));
    }

    [Fact]
    public void KiloheartsSnapinsBecomeBuiltInEffectsAndContainersTheirNestedChains()
    {
        var filter = KhsState(new Dictionary<string, string> { ["$type"] = "filter", ["type"] = "high_pass", ["cutoff"] = "2000", ["q"] = "1.5", ["slope"] = "2" });
        // Wraps a model in the state and model nesting that a container's lanes hold.
        object Snapin(Dictionary<string, string> model) => new { state = new { model } };
        // A multipass with one split and two lanes, a synced delay in the first and a filter in
        // the second.
        var multipass = KhsState(new Dictionary<string, object>
        {
            ["$type"] = "multipass", ["split_1_frequency"] = "500",
            ["lanes"] = new object[]
            {
                new { snapins = new { snapins = new[] { Snapin(new() { ["$type"] = "delay", ["sync_mode"] = "sync", ["delay_numerator"] = "3", ["delay_denominator"] = "denominator_16" }) } } },
                new { snapins = new { snapins = new[] { Snapin(new() { ["$type"] = "filter", ["cutoff"] = "300" }) } } },
            },
        });
        // A micropass holding a single reverb with mix 0.4.
        var heap = KhsState(new Dictionary<string, object>
        {
            ["$type"] = "micropass",
            ["lanes"] = new object[] { new { snapins = new { snapins = new[] { Snapin(new() { ["$type"] = "reverb", ["mix"] = "0.4" }) } } } },
        });
        // One track with three plugins and a cutoff envelope on the filter running from 0 to 1.
        var rpp = Project(Track("FX", "<FXCHAIN\n" + Vst("VST3: kHs Filter (Kilohearts)", filter) +
            "<PARMENV 1:cutoff 0 1 0.5 \"Cutoff / kHs Filter\"\n  ACT 1 -1\n  PT 0 0 0\n  PT 2 1 0\n>\n" +
            Vst("VST3: kHs Multipass (Kilohearts)", multipass) + Vst("VST3: kHs Snap Heap (Kilohearts)", heap) + ">\n"));

        var result = Import(rpp);
        var chain = result.Song.Channels.Single(c => c.Name == "FX").Chain;

        // The multipass becomes a Korben device and the micropass's reverb takes its place in the
        // chain, so three plugins give three devices, all replaced and none dropped.
        Assert.Equal(["Filter", "Korben", "Reverb"], chain.Select(d => d.Name));
        Assert.Equal(BuiltInEffects.Filter, BuiltInEffects.For(chain[0]));
        Assert.Equal(2000f, EffectTemplate.GetControl(BuiltInEffects.Filter, chain[0], "Cutoff")!.Value, 0.5f);
        Assert.Equal(2f, EffectTemplate.GetControl(BuiltInEffects.Filter, chain[0], "Type")); // high-pass
        // Each multipass lane becomes one band whose chain holds that lane's converted effects,
        // band 0 for the first lane.
        Assert.Equal(["Delay"], KorbenModule.BandChainComponent(chain[1], 0)!.Chain.Select(d => d.Name));
        Assert.Equal(["Filter"], KorbenModule.BandChainComponent(chain[1], 1)!.Chain.Select(d => d.Name));
        Assert.Equal(0.4f, chain[2].Mix, 3);
        Assert.Equal((3, 3, 0), (result.Plugins, result.Replaced, result.Dropped));

        var lane = result.Song.Channels.Single(c => c.Name == "FX").AutomationLanes.Single();
        Assert.Equal(chain[0].Components.Single(c => c.Name == "Cutoff").Id, lane.ModuleInstanceId);
        Assert.Equal([0f, 1f], lane.Points.Select(p => p.Value));

        // A Multipass with no lanes is one pass-through band; one whose lanes are all off plays none of their effects.
        var bare = KhsState(new Dictionary<string, object> { ["$type"] = "multipass" });
        var off = KhsState(new Dictionary<string, object> { ["$type"] = "multipass", ["lanes"] = new object[] { new { enabled = "false", snapins = new { snapins = new[] { Snapin(new() { ["$type"] = "reverb" }) } } } } });
        var song = Import(Project(Track("Bare", "<FXCHAIN\n" + Vst("VST3: kHs Multipass (Kilohearts)", bare) + ">\n") +
            Track("Off", "<FXCHAIN\n" + Vst("VST3: kHs Multipass (Kilohearts)", off) + ">\n"))).Song;
        // With no lanes the multipass is still a Korben device.
        Assert.Equal("Korben", song.Channels.Single(c => c.Name == "Bare").Chain.Single().Name);
        // A lane with enabled "false" keeps its band but leaves that band's chain empty.
        Assert.Empty(KorbenModule.BandChainComponent(song.Channels.Single(c => c.Name == "Off").Chain.Single(), 0)!.Chain);
    }

    [Fact]
    public void PhasePlantStateBecomesBifrostWithItsWavetableAndSample()
    {
        var table = Enumerable.Range(0, 4096).Select(i => (short)(i * 7)).ToArray();
        var model = new Dictionary<string, object>
        {
            ["$type"] = "phase_plant",
            ["voice"] = new
            {
                polyphony_voices = "6",
                modules = new object[]
                {
                    new { type = "sampler_generator", index = "0", sampler = new { sample = new { data = new { resource = new { path = "kick.wav" } } } } },
                    new { type = "wavetable_generator", index = "1", wavetable = new { wavetable = new { data = new { resource = new { path = "table.flac" } } } } },
                    new { type = "env_output", index = "2", output = new { target = "master", gain = "0.5", envelope = new { attack = "0.02" } } },
                },
            },
        };
        // The state carries the preset name "Glass" and two resource files keyed by the paths the
        // modules point to.
        var state = KhsState(model, "Glass", new() { ["kick.wav"] = Wav(4800), ["table.flac"] = Flac(table) });
        var rpp = Project(Track("Lead", "<FXCHAIN\n" + Vst("VST3i: Phase Plant (Kilohearts)", state) + ">\n" + Item(0, 2, Midi(3840, (60, 0, 960)))));

        var result = Import(rpp);
        var chain = result.Song.Channels.Single(c => c.Name == "Lead").Chain;
        var bifrost = chain[0];

        // The instrument state becomes a Bifrost instrument and keeps the voice count of 6.
        Assert.Equal((BifrostModule.DefinitionId, ChainDeviceKind.Instrument), (bifrost.SourceDefinitionId, bifrost.Kind));
        Assert.Equal(6, bifrost.MaxVoices);
        // The sample reaches the Sample Player stored in the "wav.deflate" format.
        Assert.Equal("wav.deflate", bifrost.Components.Single(c => c.Name == "Sample Player").LuaFile!.Format);
        var osc = bifrost.Components.Single(c => c.Name == "Osc 1");
        // The wavetable oscillator's wave parameter is set to 5 and ImportedWavetable holds the
        // patch's own table.
        Assert.Equal((5f, (byte)'W'), (osc.Params["wave"], osc.ImportedWavetable![0]));
        Assert.Equal(0.02f, bifrost.Components.Single(c => c.Name == "Amp Env").Params["attack"], 4);
        Assert.Equal("Gain", chain[1].Name); // Phase Plant's output gain of 0.5 is 6 dB over its default
        Assert.Contains(result.Notes, n => n.Text.StartsWith("Replaced Phase Plant with Bifrost, converting \"Glass\""));
        Assert.Contains(result.Notes, n => !n.Lost && n.Text.Contains("plays the patch's own wavetable (2 frames)"));

        // A bypassed Phase Plant after an effect is what stays silent, not the effect before it.
        var filter = KhsState(new Dictionary<string, string> { ["$type"] = "filter" });
        // Here the filter comes first and is not bypassed, and the instrument comes second with
        // BYPASS 1.
        var pad = Import(Project(Track("Pad", "<FXCHAIN\n  BYPASS 0 0 0\n" + Vst("VST3: kHs Filter (Kilohearts)", filter) +
            "  BYPASS 1 0 0\n" + Vst("VST3i: Phase Plant (Kilohearts)", state) + ">\n"))).Song.Channels.Single(c => c.Name == "Pad").Chain;
        // The chain's first device carries the bypass while the Filter, looked up by name, has
        // none, so the Filter is not first in the imported chain.
        Assert.Equal(("bypassed", null), (pad[0].BypassReason, pad.Single(d => d.Name == "Filter").BypassReason));
    }

    [Fact]
    public void UnknownInstrumentsAreMatchedOrFallBackToTheDrumKitWithTheGmRemap()
    {
        // Two installed instruments: a bass with one preset that sets cutoff to 0.3, and a drum
        // kit.
        var installed = new InstalledInstruments
        {
            Modules =
            [
                new InstalledInstrument
                {
                    Name = "Rat 030", ModuleId = Rat030Module.DefinitionId, Category = "Bass",
                    Presets = [new Preset { Name = "Acid Bass", Category = "Bass", Values = { ["osc"] = new() { ["cutoff"] = 0.3f } } }],
                    Create = () => new ChainDevice { Name = "Rat 030", Components = [new ModuleInstance { ModuleTypeId = "osc" }] },
                },
                new InstalledInstrument { Name = "Synth kit", ModuleId = SynthDrumKitModule.DefinitionId, Category = "Drums", Create = () => new ChainDevice { Name = "Synth kit" } },
            ],
        };
        // Plugins named here appear nowhere in the installed list, so matching cannot go by name.
        string Plugin(string name) => "<FXCHAIN\n" + Vst($"VSTi: {name} (Vendor)", new byte[32]) + ">\n";
        var rpp = Project(
            Track("Bass", Plugin("Massive") + Item(0, 2, Midi(3840, (36, 0, 480), (38, 960, 480), (36, 1920, 480)))) +
            Track("Beat", Plugin("Battery") + Item(0, 2, Midi(3840, (36, 0, 120), (38, 480, 120), (42, 960, 120), (49, 1440, 120)))));

        // Replace mode with the installed list lets both unknown plugins be swapped for installed
        // instruments.
        var result = Import(rpp, new ReaperImportOptions { Plugins = ReaperPluginMode.Replace, Instruments = installed });
        var bass = result.Song.Channels.Single(c => c.Name == "Bass");
        var beat = result.Song.Channels.Single(c => c.Name == "Beat");

        Assert.Equal(2, result.MatchedInstruments);
        // The bass match applies the preset's cutoff to the new device's first component.
        Assert.Equal(("Rat 030", 0.3f), (bass.Chain[0].Name, bass.Chain[0].Components[0].Params["cutoff"]));
        Assert.Contains(result.Notes, n => n.Channel == "Bass" && n.Text.StartsWith("Replaced \"Massive\" with Rat 030 \"Acid Bass\""));
        Assert.Equal("Synth kit", beat.Chain[0].Name);
        // Kick stays, snare 38 -> pad 37, closed hat 42 -> pad 38, crash 49 -> pad 43.
        Assert.Equal([36f, 37f, 38f, 43f], result.Song.Patterns.Single(p => p.Name == "Beat").Notes.Select(n => n.Pitch));
        Assert.Contains(result.Notes, n => n.Channel == "Beat" && n.Text.Contains("were moved onto the Synth kit's pads"));
    }

    [Fact]
    public void PickedFilesFindTheMediaAndAMissingFileIsNamedWithoutFailing()
    {
        var rpp = Project(Track("Audio",
            Item(0, 0.5, "<SOURCE WAVE\n  FILE \"Audio/loop.wav\"\n>\n") + Item(1, 0.5, "<SOURCE WAVE\n  FILE \"C:\\old\\gone.wav\"\n>\n")));

        // The plan resolves media against the project's folder, so Audio/loop.wav is found as
        // proj/Audio/loop.wav while the absolute path outside the chosen files is listed as
        // missing.
        var plan = ReaperMediaPlan.For(rpp, "proj/test.rpp", ["proj/test.rpp", "proj/Audio/loop.wav"]);
        // The import still runs with just the one file present.
        var result = ImportPicked(rpp, "proj/Audio/loop.wav");

        Assert.Equal(["C:\\old\\gone.wav"], plan.Missing);
        Assert.Equal((1, 1), (result.Samples, result.AudioClips));
        Assert.Contains(result.Notes, n => n.Text.StartsWith("1 of the 2 audio files this project uses was not among the files you chose"));
        Assert.Contains(result.Notes, n => n.Lost && n.Text.Contains("\"C:\\old\\gone.wav\" was not found"));
    }

    [Fact]
    public void DamagedInputGivesNotesOrAClearError()
    {
        // The project text is cut where the Drums track's NAME line begins; the import must keep
        // what comes before and say that the file ends early.
        var truncated = Import(Band[..(Band.IndexOf("NAME \"Drums\"", StringComparison.Ordinal))]);
        Assert.Equal(3, truncated.Tracks); // the third is cut off after its opening line
        Assert.Contains(truncated.Notes, n => n.Text.StartsWith("The project file ends early"));

        // The state begins like a zip archive but is not one; the filter is still made, with a
        // note that its settings are a guess.
        var garbled = Import(Project(Track("FX", "<FXCHAIN\n" + Vst("VST3: kHs Filter (Kilohearts)", Encoding.UTF8.GetBytes("PK\u0003\u0004 not a zip at all, just noise")) + ">\n")));
        Assert.Equal("Filter", garbled.Song.Channels.Single(c => c.Name == "FX").Chain.Single().Name);
        Assert.Contains(garbled.Notes, n => n.Text.Contains("best guess: left wide open"));

        // Text that is not a project is refused with InvalidDataException rather than turned into
        // an empty song.
        var error = Assert.Throws<InvalidDataException>(() => Import("<SOMETHING_ELSE\n>\n"));
        Assert.Contains("is not a REAPER project", error.Message);
    }
}
