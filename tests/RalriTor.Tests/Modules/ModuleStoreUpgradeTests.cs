/*
 * Checks the whole path of a store module upgrade against a store service the fixture provides. A
 * module is signed in, published at version 1 and version 2 and installed, then placed as a
 * version 1 device, offered, planned, applied and undone. The store state is held per test
 * instance and signed out in Dispose.
 */
using RalriTor.Data;
using RalriTor.Tests.Shell;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Services.Providers.SelbevexCentral;
using Xunit;

namespace RalriTor.Tests.Modules;

/// <summary>A store module's upgrade as the program joins it: published at two versions, got from the store, a device moved on.</summary>
[Collection("studio")]
public sealed class ModuleStoreUpgradeTests(StudioFixture studio) : IDisposable
{
    private readonly SelbevexCentralService central = studio.OwnCentralState();

    /// <summary>
    /// ContinueWith(_ =&gt; 0) gives a task that completes with 0 whether or not sign-out failed,
    /// so a failed sign-out does not throw out of Dispose.
    /// </summary>
    public void Dispose() => studio.Await(central.SignOutAsync().ContinueWith(_ => 0));

    [Fact]
    public void AFreeModuleGotAtV2OffersADeviceOnV1ItsUpgradeWithTheAuthorsNotesAndUndoRestoresIt()
    {
        var session = studio.Await(central.Authenticator.BeginSignInAsync());
        session.PastedValue = "Al Test";
        // The pasted value completes the sign-in session; PollAsync must report success before
        // anything is published.
        Assert.True(studio.Await(central.Authenticator.PollAsync(session)).Success);
        var v1 = ModuleRegistry.SnapshotDevice(InstrumentCatalog.All.First(e => e.Name == "Bifrost").BuildDevice(), "Upgrade Probe");
        // Published free through the price of 0 in the listing JSON; the returned product code
        // names the module from here on.
        string flc = studio.Await(central.CreateModuleAsync(ModuleBundleExport.Write(v1, null, 8).Bytes, "probe.ezmodsrc", null, "{\"price\":0}")).Flc;
        studio.Await(central.SetModuleListedAsync(flc, true).ContinueWith(_ => 0));
        // Version 2 is a copy of version 1 plus one "ctl.knob" component, so the upgrade adds
        // exactly one component.
        var v2 = SongSerializer.CloneValue(v1);
        v2.Components.Add(new ModuleInstance { ModuleTypeId = "ctl.knob", Name = "Tone" });
        studio.Await(central.UploadVersionAsync(flc, ModuleBundleExport.Write(v2, null, 8).Bytes, "probe.ezmodsrc", "Adds a Tone knob", checkOnly: false));

        var facts = new ModuleStoreFacts { Flc = flc, InCatalogue = true, LatestVersion = 2 };
        // InstallAsync is expected to return null on success, given facts saying version 2 is the
        // latest in the catalogue.
        Assert.Null(studio.Await(ModuleStoreClient.InstallAsync(
            new ModuleRequirement(new ModuleRef { ProductCode = flc, Name = "Upgrade Probe" }, ModuleResolutionState.Missing, facts, false, "not-installed"))));
        // The device is made at version 1 although version 2 is installed, which is what makes an
        // upgrade due.
        var device = InstalledModules.Current.CreateDevice(flc, 1);
        int components = device.Components.Count;
        var channel = new Channel { Name = "Probe", Chain = [device] };
        var song = new Song { Channels = [channel] };
        var history = new EditHistory(song);
        Assert.Equal(2, SongModuleGate.OfferFor(device).Offered);

        var plan = ModuleUpgrades.PlanFor(InstalledModules.Current, song, device, 2, out var problem);
        Assert.Null(problem);
        // The changelog puts the version before the author's notes, as in "v2: Adds a Tone knob".
        Assert.Equal("v2: Adds a Tone knob", plan!.Changelog);
        Assert.Contains(plan.Lines, line => line.Mark == ModuleUpgradeMark.Gain);
        Assert.True(ModuleUpgrades.Apply(InstalledModules.Current, song, history, device, plan, out problem), problem);
        // After Apply the chain's device reports version 2 and one more component; Undo must
        // return both.
        Assert.Equal((2, components + 1), (channel.Chain[0].Ref!.Version, channel.Chain[0].Components.Count));
        history.Undo();
        Assert.Equal((1, components), (channel.Chain[0].Ref!.Version, channel.Chain[0].Components.Count));
    }
}
