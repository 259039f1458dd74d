using System;
using Microsoft.Xna.Framework;
using Selbevex.Audio;
using Selbevex.Audio.Sequencer;
using GustUI;
using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;

namespace RalriTor;

public partial class SequencerView : IViewMenuContext, ISequencerBlockHost, ISequencerGutterHost
{
    private void BuildSharedValues()
    {
        // Every per-row array is sized from ChannelCount, so RowColors must hold at least that
        // many entries.
        int n = model.ChannelCount;
        fillNormal = new TVFillSolidColor[n];
        fillSelected = new TVFillSolidColor[n];
        blockColorNormal = new Color[n];
        blockColorSelected = new Color[n];
        waveTintDark = new Color[n];
        waveTintLight = new Color[n];
        blockOutlineColor = new Color[n];
        fxOnlyBlockFill = new TVFillSolidColor(Color.Transparent);
        ghostBlockFill = new TVFillSolidColor[n];
        ghostOutlineColor = new Color[n];
        for (int r = 0; r < n; r++)
        {
            Color baseColor = model.RowColors[r];
            blockColorNormal[r] = baseColor;
            blockColorSelected[r] = Color.Lerp(baseColor, Color.White, 0.35f);
            fillNormal[r] = new TVFillSolidColor(baseColor * BlockFaceBackgroundAlpha);
            // Ghost blocks: a faint face and a 55%-dimmed outline, both tied to row colour.
            ghostBlockFill[r] = new TVFillSolidColor(baseColor * (BlockFaceBackgroundAlpha * 0.55f));
            fillSelected[r] = new TVFillSolidColor(blockColorSelected[r] * BlockFaceBackgroundAlpha);
            waveTintDark[r] = WaveTintOn(baseColor, Theme.DarkPalette.SurfacePanel);
            waveTintLight[r] = WaveTintOn(baseColor, Theme.LightPalette.SurfacePanel);
            blockOutlineColor[r] = Color.Lerp(baseColor * BlockFaceBackgroundAlpha, Color.White, 0.42f);
            // Multiplying a Color by a float scales alpha as well, so the outline is forced back
            // to opaque after the lerp.
            blockOutlineColor[r].A = 255;
            // This scales alpha along with RGB, so ghost outlines come out translucent as well as
            // darker.
            ghostOutlineColor[r] = blockOutlineColor[r] * 0.55f;
        }

        rowStripeFill = new TVFillSolidColor[n];
        // Mark consecutive lanes holding the SAME color so we can dim just one of the two lanes.
        // Without this both lanes in a same-color group read at the same brightness and the
        // pair blends into one wide visual band.
        bool anyDuplicateTriggered = false;
        for (int r = 0; r < n; r++)
        {
            // A lane matching the previous one is dimmed unless the previous lane was dimmed,
            // so a run of same-coloured lanes alternates between full and darker tint.
            bool isDuplicate = r > 0 && model.RowColors[r] == model.RowColors[r - 1] && !anyDuplicateTriggered;
            // The flag holds only the previous lane's result. For example, four lanes of one
            // colour come out full, dim, full, dim.
            anyDuplicateTriggered = isDuplicate;
            Color stripeFillColor = isDuplicate
                ? Color.Lerp(model.RowColors[r], Color.Black, 0.35f)
                : model.RowColors[r];

            // Capture the per-row tint and the row index (for the selected-track
            // check) so the per-frame provider stays accurate without rebuilding
            // TVColors every time the user changes the selection.
            Color tint = stripeFillColor;
            int laneRow = r;
            // Copying r into laneRow matters because a C# for-loop variable is shared across
            // iterations. A lambda capturing r directly would see n when it runs, not this lane's
            // index.
            rowStripeFill[r] = new TVFillSolidColor(() =>
            {
                // The checks run in order: the visualiser backdrop wins over chroma key, and both
                // win over the selection tint.
                if (VizBackdropWanted) return Color.Transparent;
                if (TryChromaKey(out Color chroma)) return chroma;
                bool selected = IsSelectedRow(laneRow);
                if (selected)
                {
                    // Selected lanes blend 6% toward the lane colour first, then move 10% of the
                    // way toward the selection accent.
                    Color sel = Color.Lerp(StaticResources.Theme.SurfacePanel, tint, 0.06f);
                    return Color.Lerp(sel, StaticResources.Theme.AccentSelection, 0.10f);
                }
                return Color.Lerp(StaticResources.Theme.SurfacePanel, tint, 0.06f);
            });
        }

        // Gutter strip fills — track-coloured, alternating Header/Panel
        // base per row; a selected row is tinted with the selection accent.
        gutterRowTintA = new TVFillSolidColor[n];
        gutterRowTintB = new TVFillSolidColor[n];
        gutterRowFill = new TVFillSolidColor[n];
        gutterAccentFill = new TVFillSolidColor[n];
        for (int i = 0; i < n; i++)
        {
            Color track = model.RowColors[i];
            // Same per-iteration copy as laneRow, so each gutter lambda keeps its own row index.
            int row = i;

            gutterRowTintA[i] = new TVFillSolidColor(() =>
            {
                return Color.Lerp(StaticResources.Theme.SurfaceHeader, track, 0.14f);
            });
            gutterRowTintB[i] = new TVFillSolidColor(() =>
            {
                return Color.Lerp(StaticResources.Theme.SurfacePanel, track, 0.14f);
            });
            gutterRowFill[i] = new TVFillSolidColor(() =>
            {
                bool selected = IsSelectedRow(row);
                if (!selected)
                {
                    // Even rows use the header surface and odd rows use the panel surface, giving
                    // the alternating gutter bands.
                    Color bg = (row & 1) == 0 ? StaticResources.Theme.SurfaceHeader : StaticResources.Theme.SurfacePanel;
                    return Color.Lerp(bg, track, 0.14f);
                }
                // The selected row drops the track colour entirely so the selection reads the same
                // on every lane.
                return Color.Lerp(StaticResources.Theme.SurfaceHeader, StaticResources.Theme.AccentSelection, 0.35f);
            });

            // Built from the track colour alone, so this fill does not follow theme changes.
            gutterAccentFill[i] = new TVFillSolidColor(Color.Lerp(track, Color.White, 0.06f));
        }

        // The grid line colour is fixed rather than bound to the theme.
        gridLineFill = new TVFillSolidColor(new Color(48, 48, 60));

        borderNone = new TVInt(0);
        borderSelected = new TVInt(2);
        normalBorderFill = new TVBorderColorFill(Color.White);

        // Pending-edit visuals (amber outline and corner badge).
        Color pendingAmber = new Color(255, 170, 40);
        pendingBorderFill = new TVBorderColorFill(pendingAmber);
        borderPending = new TVInt(1);
        pendingBadgeFill = new TVFillSolidColor(pendingAmber * 0.9f);

        // Resize handles are transparent lanes with a subtle highlight
        // on hover so the user sees "this is where you grab".
        resizeHandleFill = new TVSmartFill
        {
            States = new ButtonStates
            {
                NormalFill = new TVFillSolidColor(Color.Transparent),
                HoveredFill = new TVFillSolidColor(Color.White * 0.22f),
                PressedFill = new TVFillSolidColor(Color.White * 0.22f),
            },
        };
        // Fade squares default to a faint white (idle at 0.35) that firms up on hover/press.
        fadeHandleFill = new TVSmartFill
        {
            States = new ButtonStates
            {
                NormalFill = new TVFillSolidColor(Color.White * 0.35f),
                HoveredFill = new TVFillSolidColor(Color.White * 0.8f),
                PressedFill = new TVFillSolidColor(Color.White * 0.8f),
            },
        };

        fontMain = StaticResources.Theme.UiFontSecondary;
        fontSmall = StaticResources.Theme.UiFontSmall;
        // Symbol-glyph font at the small UI size; the label font gets a border for readability.
        fontIcon = new TVFont
        {
            Family = StaticResources.Theme.SymbolFont.Family,
            Size = StaticResources.Theme.UiFontSmall.Size,
            Border = 0,
        };
        fontLabel = new TVFont
        {
            Family = StaticResources.Theme.UiFontSmall.Family,
            Size = StaticResources.Theme.UiFontSmall.Size,
            Border = 1,
            BorderColor = Color.Black * 0.5f,
        };
        // Dynamic-colour binding so toggling theme light/dark swaps the
        // text colour without rebuilding the trait.
        labelForeground = new TVColor(() => StaticResources.Theme.BodyText);
        labelClipFill = new TVFillSolidColor(Color.Transparent);
        // Empty TVFont placeholder: hidden controls still need non-null
        // font traits for the UI library.
        fontHidden = new TVFont();
    }

    private void BuildBlockIndex()
    {
        model?.RefreshGhosts();

        blockIndex.Clear();
        // If two blocks share a start cell, the later one in Blocks overwrites the earlier.
        foreach (SequencerBlockVm b in model.Blocks)
            blockIndex[BlockKey(b.Channel, b.Bar)] = b;
        // Claim the continuation cells too. The explicit start-cell writes
        // above stay first, so a block starting inside an earlier block's
        // tail keeps its own cell.
        foreach (SequencerBlockVm existing in model.Blocks)
            for (int c = existing.Bar + 1; c < existing.Bar + existing.LengthBars; c++)
            {
                // Among overlapping tails, the block listed earlier in Blocks keeps the cell. A
                // block with LengthBars of 1 or less claims no extra cells.
                int key = BlockKey(existing.Channel, c);
                if (!blockIndex.ContainsKey(key)) blockIndex[key] = existing;
            }
    }

    /// <summary>
    /// Builds a toolbar button: a filled box with a centred glyph label and a tooltip.
    /// </summary>
    private (FilledRectangleElement box, TextElement label) BuildToolbarButton(
        string glyph, string tooltip, System.Action onClick, string tag)
    {
        FilledRectangleElement box = new FilledRectangleElement(0, 0, 26, 22,
            new TVSmartFill { States = toolbarButtonStates });
        // The click fires on mouse release, not on press.
        box.ElementTrait<OnMouseRelease>().Set(new TVEvent<ClickEventArgs>(_ => onClick()));
        toolbarButtons.AddChild(box, tag);

        // Glyph rendered as a TextElement, sized and centred in its parent box.
        Vector2 measured = StaticResources.FontManager.MeasureSdfText(fontIcon, glyph);
        TextElement label = MakeText(
            glyph,
            fontIcon,
            new TVColor(() => StaticResources.Theme.BodyText),
            measured.X);
        label.ElementTrait<SizeTrait>().Set(new TVVector(measured.X, measured.Y));
        // Centring uses the fixed 26x22 box size. For example, a 10x14 glyph lands at (8, 4), and
        // a glyph wider than the box gets a negative offset.
        label.ElementTrait<PositionTrait>().Set(new TVVector(
            (26 - measured.X) / 2f,
            (22 - measured.Y) / 2f));
        box.AddChild(label, "label");

        TooltipElement.Attach(box, tooltip);
        return (box, label);
    }
}
