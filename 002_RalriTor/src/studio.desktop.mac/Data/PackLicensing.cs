/*
 * Works out which packs a legacy song needs and whether the connected account licenses each one,
 * then either strips the channels it cannot play or makes sure licensed packs are present.
 * ResolveAsync builds a Requirement from the song's required product codes and the central
 * service's catalogue. StripUnlicensed and EnsureLicensedPacksAsync both act on that Requirement.
 * An unreachable, failing or empty catalogue is reported as NeedsSignIn rather than as missing
 * packs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;using Selbevex.Services.Providers.SelbevexCentral;using Selbevex.Legacy.Model;using Selbevex.Legacy;namespace RalriTor.Data;public static class PackLicensing{public sealed class Requirement{public IReadOnlyList<RequiredPack> Packs{get;init;}=Array.Empty<RequiredPack>();public bool NeedsSignIn{get;init;}public IReadOnlyList<RequiredPack> Missing=>Packs.Where(p=>!p.Licensed).ToList();public bool Satisfied=>!NeedsSignIn&&Missing.Count==0;}public sealed class RequiredPack{public string Code{get;init;}="";public Guid ProductId{get;init;}public string Name{get;init;}="";public bool Licensed{get;init;}public bool Known=>ProductId!=Guid.Empty;}public static async Task<Requirement> ResolveAsync(LegacySongData song,CancellationToken cancellationToken=default)
{
var codes=LegacyPackRequirements.RequiredProductCodes(song);
// An empty Requirement has no packs and no sign-in need, so Satisfied is true.
if(codes.Count==0)return new Requirement();
var central=Central;
// Disconnected, Error and Pending all count as not signed in; any other state goes on to read the
// catalogue.
if(central is null||central.State is ServiceConnectionState.Disconnected or ServiceConnectionState.Error or ServiceConnectionState.Pending)
return new Requirement{NeedsSignIn=true};
IReadOnlyList<PackProduct> products;
try{products=await central.GetProductsAsync(cancellationToken).ConfigureAwait(false);}
catch(Exception ex){Console.WriteLine($"[packs] could not read the selbevex central catalogue: {ex.Message}");return new Requirement{NeedsSignIn=true};}
// An empty catalogue is treated like no sign-in, so no pack is marked unlicensed just because the
// list came back empty.
if(products.Count==0)return new Requirement{NeedsSignIn=true};
var byCode=new Dictionary<string,PackProduct>(StringComparer.OrdinalIgnoreCase);
var byId=new Dictionary<Guid,PackProduct>();
foreach(var product in products)
{
// Blank codes are skipped, and a later product with the same code replaces an earlier one.
if(!string.IsNullOrWhiteSpace(product.FourLetterCode))byCode[product.FourLetterCode]=product;
byId[product.Id]=product;
}
var byPrefix=new Dictionary<string,Guid>(StringComparer.OrdinalIgnoreCase);
foreach(var type in SongRepository.ChannelTypes)
{
var code=LegacySongReader.GetProductCode(type.Name);
if(!string.IsNullOrWhiteSpace(code)&&type.ProductId!=Guid.Empty)byPrefix[code]=type.ProductId;
}
var byExactId=new Dictionary<string,Guid>(StringComparer.OrdinalIgnoreCase);
foreach(var format in LegacySongReader.GetRequiredChannelFormats(song))
{
var id=LegacySongReader.GetPackProductId(format);
if(id!=Guid.Empty)byExactId[LegacySongReader.GetProductCode(format)]=id;
}
var packs=codes.Select(code=>
{
// Lookup order is the exact id from the song's own channel formats, then the id registered for the
// channel type, then the catalogue's code. A code matching none of them keeps an empty ProductId,
// so Known and Licensed are false and the pack shows up in Missing.
PackProduct? product=null;
if(byExactId.TryGetValue(code,out var exactId))byId.TryGetValue(exactId,out product);
if(product is null&&byPrefix.TryGetValue(code,out var prefixId))byId.TryGetValue(prefixId,out product);
if(product is null)byCode.TryGetValue(code,out product);
return product is null
?new RequiredPack{Code=code,Name=code}
:new RequiredPack{Code=code,ProductId=product.Id,Name=product.Name,Licensed=product.Licensed};
}).ToList();
return new Requirement{Packs=packs};
}
public static HashSet<string> UnlicensedFormats(LegacySongData song,Requirement requirement)
=>LegacyPackRequirements.FormatsForCodes(song,new HashSet<string>(requirement.Missing.Select(p=>p.Code),StringComparer.OrdinalIgnoreCase));
public static int StripUnlicensed(LegacySongData song,Requirement requirement)
{
// With sign-in needed, every required channel format is removed, not only the unlicensed ones; a
// null song is replaced by an empty one only for this lookup.
var remove=requirement.NeedsSignIn
?new HashSet<string>(LegacySongReader.GetRequiredChannelFormats(song??new LegacySongData()),StringComparer.OrdinalIgnoreCase)
:UnlicensedFormats(song,requirement);
return LegacyPackRequirements.RemoveChannels(song,remove);
}
public static async Task EnsureLicensedPacksAsync(Requirement requirement,CancellationToken cancellationToken=default,Action<int,int,int>? onPack=null)
{
// Only packs that are both licensed and matched to a catalogue product are fetched.
var packs=requirement.Packs.Where(p=>p.Licensed&&p.Known).ToList();
for(int index=0;index<packs.Count;index++)
{
cancellationToken.ThrowIfCancellationRequested();
// onPack receives the 1-based pack number, the total and a percent; for the third of five packs it
// is first called with (3, 5, 0) before that download starts.
int number=index+1;onPack?.Invoke(number,packs.Count,0);
// InlineProgress calls onPack directly on whichever thread reports, unlike Progress<T>, which
// posts to the captured synchronization context.
var progress=onPack is null?null:new InlineProgress(percent=>onPack(number,packs.Count,percent));
// Packs are fetched one after another, and cancellation is checked before each one.
await SongRepository.EnsurePackAsync(packs[index].ProductId,cancellationToken,progress).ConfigureAwait(true);
}
}
/// <summary>
/// Null until the service host has started, or when the registry entry is not a
/// SelbevexCentralService.
/// </summary>
public static SelbevexCentralService? Central=>ServiceHost.Started?ServiceHost.Registry.Find("selbevex-central") as SelbevexCentralService:null;sealed class InlineProgress(Action<int> report):IProgress<int>{public void Report(int value)=>report(value);}
}
