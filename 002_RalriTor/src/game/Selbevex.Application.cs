/*
 * Bundles a content picker's title, accepted formats and callbacks for reading, writing,
 * optionally clearing and closing the selection, plus an optional owning modal window.
 */
using System;
using System.Collections.Generic;
using RalriTor.Data;
using Selbevex.Core;
using GustUI.Elements;

namespace RalriTor;

public sealed class ContentSelection {
    public required string Title { get; init; }
    public required IReadOnlyCollection<string> Formats { get; init; }
    /// <summary>
    /// Yields the selected package and item ids, or null when none is set.
    /// </summary>
    public required Func<(Guid Package, Guid Item)?> Read { get; init; }
    public required Action<InstalledContentPack, ContentItem> Write { get; init; }
    public Action? Clear { get; init; }
    public required Action Close { get; init; }
    public ModalWindowElement? Owner { get; init; }
}
