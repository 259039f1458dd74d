using System;
using System.Collections.Generic;
using Selbevex.Core;

namespace RalriTor.Data;

/// <summary>
/// Re-materialises referenced plugin slots onto model chains once the
/// parsed song belongs to a live host.
/// </summary>
internal static class SongRehydration
{
    /// <summary>
    /// Materialise every ref-backed slot's plugin across the whole song.
    /// </summary>
    internal static void Rehydrate(Song song)
    {
        // A null song is a no-op rather than an error.
        if (song is null) return;
        Materialise(song.ReferencedDevices());
    }

    /// <summary>
    /// Materialise one channel's ref-backed plugin slots.
    /// </summary>
    internal static void Rehydrate(Channel channel)
    {
        // A null channel is a no-op rather than an error.
        if (channel is null) return;
        Materialise(channel.ReferencedDevices());
    }

    private static void Materialise(IEnumerable<ChainDevice> devices)
    {
        foreach (ChainDevice device in devices)
        {
            ModuleRef? moduleRef = device.Ref;
            // Installed modules are tried first. A listen session is consulted only when that
            // fails, and a slot with no Ref is skipped. A failure is logged rather than thrown, so
            // one missing plugin does not stop the rest of the song.
            if (moduleRef is null ||
                InstalledModules.Current.TryMaterialize(device, out string? acquaintance) ||
                ListenSessions.Current.TryMaterialize(device, out string? serverNote))
            {
                continue;
            }
            // Reached only when both lookups failed, so both notes are assigned. The
            // installed-module note wins when both are present.
            Console.WriteLine($"[modules] {moduleRef.Name} did not materialise for a render: {acquaintance ?? serverNote}");
        }
    }
}
