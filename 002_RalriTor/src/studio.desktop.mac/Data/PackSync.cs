/*
 * Compares the account's licensed packs with the local cache and downloads those that are absent
 * or out of date. Plan returns one PackJob per licensed pack, classified by cache presence and
 * checksum. Run then works through the jobs whose NeedsWork is true, updating Progress, Done,
 * State and Error and calling changed so a view can refresh. Both read the central service through
 * PackLicensing.Central.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
namespace RalriTor.Data;
public static class PackSync
{
public enum PackState{Current,Missing,Stale,Unverified}
public sealed class PackJob{public Guid ProductId{get;init;}public string Name{get;init;}="";public PackState State{get;set;}public int Progress{get;set;}public bool Done{get;set;}public string? Error{get;set;}public bool NeedsWork=>State is PackState.Missing or PackState.Stale;}
public static async Task<List<PackJob>> Plan(CancellationToken cancellationToken=default)
{
var central=PackLicensing.Central;
var jobs=new List<PackJob>();
// Without a usable connection the plan is empty rather than an error.
if(central is null||central.State is ServiceConnectionState.Disconnected or ServiceConnectionState.Error or ServiceConnectionState.Pending)return jobs;
IReadOnlyList<PackProduct> licensed;
try{licensed=await central.GetLicensedPacksAsync(cancellationToken).ConfigureAwait(true);}
catch(Exception ex){Console.WriteLine($"[packs] could not read your licences: {ex.Message}");return jobs;}
foreach(var product in licensed)
{
var have=central.HasCachedPack(product.Id);
// The checksum is requested for every licensed pack, one at a time, even when nothing is cached.
var serverSum=await central.GetPackChecksumAsync(product.Id,cancellationToken).ConfigureAwait(true);
PackState state;
// A cached pack whose server checksum is empty is Unverified; otherwise checksums compare
// case-insensitively, so "AB12" and "ab12" give Current.
if(!have)state=PackState.Missing;
else if(string.IsNullOrEmpty(serverSum))state=PackState.Unverified;
else state=string.Equals(central.CachedPackChecksum(product.Id),serverSum,StringComparison.OrdinalIgnoreCase)?PackState.Current:PackState.Stale;
jobs.Add(new PackJob{ProductId=product.Id,Name=product.Name,State=state});
}
return jobs;
}
public static async Task Run(IReadOnlyList<PackJob> jobs,Action? changed=null,CancellationToken cancellationToken=default)
{
var central=PackLicensing.Central;
if(central is null)return;
foreach(var job in jobs.Where(j=>j.NeedsWork))
{
if(cancellationToken.IsCancellationRequested)return;
// A stale pack is invalidated before downloading so the old cached copy is dropped first.
if(job.State==PackState.Stale)central.InvalidatePack(job.ProductId);
var progress=new Progress<int>(percent=>{job.Progress=percent;changed?.Invoke();});
try
{
var bytes=await central.DownloadPackAsync(job.ProductId,progress,cancellationToken).ConfigureAwait(true);
// A null or empty download sets Error, using "unavailable" when LastError is null; State is left
// unchanged.
if(bytes is null||bytes.Length==0){job.Error=central.LastError??"unavailable";}
else
{
await SongRepository.EnsurePackAsync(job.ProductId,cancellationToken).ConfigureAwait(true);
job.State=PackState.Current;
}
}
catch(Exception ex){job.Error=ex.Message;}
// Done and Progress 100 are set even when the job failed.
job.Done=true;job.Progress=100;changed?.Invoke();
}
// This second pass ensures every job without an error, including Current and Unverified jobs that
// were never downloaded.
foreach(var job in jobs.Where(j=>j.Error is null))
await SongRepository.EnsurePackAsync(job.ProductId,cancellationToken).ConfigureAwait(true);
changed?.Invoke();
}
}
