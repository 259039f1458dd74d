using GustUI.Elements;
using GustUI.Resources;
using GustUI.Traits;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;

namespace RalriTor;

// The graded CPU cost: the badge reports cost as a percentage of device-thread
// core capacity, so a value is credible on any machine. It warns at or above
// 25%. The threshold and the two texts depend only on the values passed in —
// no live reference held. The authored threshold lives in the YAML inspector
// spec, which must agree with it.
//
// Pure first: the hidden/shown state and the per-field once-per-TRANSITION
// guard live here, mechanically testable. Without the guard, a repaint while
// hidden writes nothing and the first write after showing again may be judged
// identical and skipped — the badge would come back coloured but EMPTY.
public static class CpuCostBadge
{
    // The warning threshold (CPU share that flags the badge). The same value the
    // channel YAML inspector spec carries.
    public const float WarningThresholdPercent = 25f;

    // Whether a graded cost crosses into the warning band: a share at or above
    // the threshold flags the badge, below it the badge stays neutral.
    public static bool IsWarning(float cpuPct)
    {
        return cpuPct >= WarningThresholdPercent;
    }

    // The two badge spellings the display wants: the channel badge shows one
    // number, the device readout appends the channel share it lives inside.
    public static string ChannelText(float cpuPct)
    {
        // Rounds to a whole percent, but IsWarning tests the unrounded value: 24.6 reads "CPU 25%"
        // yet stays neutral, and 25.0 is the first value that warns.
        return $"CPU {cpuPct:0}%";
    }

    public static string DeviceText(float cpuPct, float channelPct)
    {
        return $"{cpuPct:0}% CPU · {channelPct:0}% of channel";
    }

    // The first hidden frame after being shown (or ever) writes the hidden
    // state; every later hidden frame returns false without touching the text
    // element. Returns whether to write the hidden state.
    public static bool Hide(ref CpuCostBadgeState state)
    {
        if (state.Written && !state.Shown)
        {
            return false;
        }
        // A fresh state with Shown false also clears the cached values, so the next Show never
        // matches and always rewrites the text and colour.
        state = new CpuCostBadgeState { Written = true };
        return true;
    }

    // The graded gate: the text AND the colour are a function of the badge
    // state, written once per transition — an unchanged readout with an
    // unchanged colour is not written again.
    public static bool Show(ref CpuCostBadgeState state, float cpuPct, float channelPct,
        uint colour)
    {
        // float.Equals, unlike ==, treats NaN as equal to NaN, so a NaN reading repeated each
        // frame is written once rather than every frame.
        if (state.Written && state.Shown && state.Cpu.Equals(cpuPct)
            && state.Channel.Equals(channelPct) && state.Colour == colour)
        {
            return false;
        }
        state = new CpuCostBadgeState
        {
            Written = true, Shown = true, Cpu = cpuPct, Channel = channelPct, Colour = colour,
        };
        return true;
    }

    // The graded colour: secondary-text below the 25% threshold, the theme's
    // warning accent at/above.
    public static Color Colour(float cpuPct)
    {
        return IsWarning(cpuPct)
            ? StaticResources.Theme.AccentWarning
            : StaticResources.Theme.SecondaryText;
    }

    // The per-frame body, one owner for every consuming frame.
    // `got`: this frame's gate; `deviceText`: whether to use the device readout.
    public static void Update(TextElement text, ref CpuCostBadgeState state, bool got,
        float cpuPct, float channelPct, bool deviceText)
    {
        if (!got)
        {
            if (Hide(ref state))
            {
                // Only the text is blanked and the colour is left as it was. The hidden state
                // forces the next Show to repaint the colour as well.
                text.ElementTrait<TextTrait>().Set(new TVText(""));
            }
            return;
        }
        Color colour = Colour(cpuPct);
        // The packed colour is part of the cache key, so a theme change with an unchanged reading
        // still repaints.
        if (!Show(ref state, cpuPct, channelPct, colour.PackedValue))
        {
            return;
        }
        text.ElementTrait<TextTrait>().Set(new TVText(deviceText
            ? DeviceText(cpuPct, channelPct)
            : ChannelText(cpuPct)));
        text.ElementTrait<ForegroundColorTrait>().Set(new TVColor(colour));
    }
}
