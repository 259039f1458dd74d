/*
 * Runs the melody mode of the sample clip editor panel's control surface and holds the static chop
 * and melody settings shared by every panel instance. MelodyControlOp takes an op name and a JSON
 * body, switches the mode, applies clamped settings, and sends note edits, playback and sequencing
 * to the melody session. MelodyStateJson writes the same state back as hand-built JSON for the
 * state report. The "melody" op has to switch the mode on, and the session has to exist, before
 * any other melody_ op except melody_settings can run.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GustUI;
using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor;

public sealed partial class SampleClipEditorPanel
{
    /// <summary>
    /// Shared by all panels and starts from the library default, so settings survive a panel being
    /// rebuilt.
    /// </summary>
    private static Selbevex.Audio.DrumChopSession.ChopSettings chopSettings = Selbevex.Audio.DrumChopSession.ChopSettings.Default;
    private static int chopSeenVersion = -1;
    private static string chopPreviewKind = "";

    /// <summary>Keeps the verdict of making a chop channel for the state report, and reports it.</summary>
    internal static string RecordChopMake(string said)
    {
        // The verdict is stored before it is reported so the state report can show the latest
        // make, whatever its outcome.
        chopLastMake = said;
        Report(said);
        return said;
    }

    /// <summary>Sequences the detected melody onto a new channel and reports the verdict.</summary>
    private void MakeMelodyChannel()
    {
        // A null target makes MakeMelody sequence onto a new channel, as melody_make does when no
        // target is given.
        Report(MakeMelody(null));
    }

    // ------------------------------------------------------------------------------------------
    // The melody mode: the detected notes of the cue can be auditioned, moved and sequenced onto
    // a melodic channel.
    // ------------------------------------------------------------------------------------------

    private static Selbevex.Audio.MelodicLoopDecomposer.Settings melodySettings =
        Selbevex.Audio.MelodicLoopDecomposer.Settings.Default;
    private static string melodyPreviewKind = "";

    /// <summary>
    /// The melody ops: the mode, its settings, and the edits, playback and making of the detected
    /// notes. Returns what went wrong, or null when the op was done.
    /// </summary>
    private string MelodyControlOp(string op, System.Text.Json.JsonElement body, out bool handled)
    {
        // Starts as handled; only the fall-through for ops outside the melody_ family clears it.
        handled = true;

        // The mode itself; a body without "on" switches it on.
        if (op == "melody")
        {
            // A missing or non-object body gives true, and so do {"on":true} and {"on":0}; only a
            // JSON false, as in {"on":false}, leaves the mode.
            var wanted = body.ValueKind != System.Text.Json.JsonValueKind.Object ||
                         !body.TryGetProperty("on", out var onEl) ||
                         onEl.ValueKind != System.Text.Json.JsonValueKind.False;
            if (wanted) EnterMelody();
            else LeaveMelody();
            return null;
        }

        // Returns the fallback when the body is not an object or the field is missing or not
        // numeric, so any field left out keeps its current value.
        static double Num(System.Text.Json.JsonElement b, string name, double fallback)
        {
            return b.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   b.TryGetProperty(name, out var e) && e.TryGetDouble(out var d)
                ? d
                : fallback;
        }

        // Rounds to the nearest whole number with Math.Round's default to-even rule: 12.6 gives 13
        // and 2.5 gives 2.
        static long Whole(System.Text.Json.JsonElement b, string name, long fallback)
        {
            return b.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   b.TryGetProperty(name, out var e) && e.TryGetDouble(out var d)
                ? (long)System.Math.Round(d)
                : fallback;
        }

        if (op == "melody_settings")
        {
            // Settings are clamped to their ranges; an unknown reader is refused whole.
            var s = melodySettings;
            var reader = s.Reader;
            // Only a string reader is parsed, case-insensitively; a failed parse returns before
            // anything is applied, so the other fields in that body are dropped too.
            if (body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                body.TryGetProperty("reader", out var rd) &&
                rd.ValueKind == System.Text.Json.JsonValueKind.String &&
                !System.Enum.TryParse(rd.GetString(), true, out reader))
                return "reader is auto, attacks, pitch or periodicity";

            // Each field is clamped to its range: energyDb -50 becomes -36 and twm 1.4 becomes
            // 1.0, while a missing grid keeps s.MaxGridDeviation.
            ApplyMelodySettings(s with
            {
                MinEnergyDb = System.Math.Clamp(Num(body, "energyDb", s.MinEnergyDb), -36.0, -6.0),
                MaxTwm = System.Math.Clamp(Num(body, "twm", s.MaxTwm), 0.3, 1.0),
                MaxGridDeviation = System.Math.Clamp(Num(body, "grid", s.MaxGridDeviation), 0.04, 0.5),
                MinHoldSeconds = System.Math.Clamp(Num(body, "minNote", s.MinHoldSeconds), 0.05, 1.0),
                PitchJumpCost = System.Math.Clamp(Num(body, "pitchHold", s.PitchJumpCost), 0.3, 3.0),
                Reader = reader
            }, true);
            return null;
        }

        // "melody" and "melody_settings" have already returned, so settings can change while the
        // mode is off; other ops are left unhandled for the caller's next handler.
        if (!op.StartsWith("melody_", System.StringComparison.Ordinal))
        {
            handled = false;
            return null;
        }

        // Checked in this order, so a request sent while the mode is off gets the off message
        // rather than the setup message.
        if (!melodyWanted) return "Sequence melody is off (op melody first)";
        if (melody == null) return "the melody is still being set up";

        switch (op)
        {
            case "melody_add":
            {
                // Only an integral JSON number gives a pitch; 60.5, a string or a missing midi
                // leaves it null for the session to choose.
                int? pitch = body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                             body.TryGetProperty("midi", out var m) && m.TryGetInt32(out var mv)
                    ? mv
                    : null;
                // The frame defaults to the wave's cursor, or 0 when there is no wave.
                MelodyEdit(s => s.Add(Whole(body, "frame", wave?.Cursor ?? 0), pitch));
                break;
            }
            case "melody_move":
                // Index defaults to -1 when it is missing, here and in the other index-based ops
                // below.
                MelodyEdit(s => s.Move((int)Whole(body, "index", -1), Whole(body, "frame", 0)));
                break;
            case "melody_end":
                MelodyEdit(s => s.MoveEnd((int)Whole(body, "index", -1), Whole(body, "frame", 0)));
                break;
            case "melody_pitch":
                // A missing midi sets the note to 60.
                MelodyEdit(s => s.SetPitch((int)Whole(body, "index", -1), (int)Whole(body, "midi", 60)));
                break;
            case "melody_remove":
                MelodyEdit(s => s.Remove((int)Whole(body, "index", -1)));
                break;
            case "melody_pin":
                MelodyEdit(s => s.Pin((int)Whole(body, "index", -1)));
                break;
            case "melody_unpin":
                MelodyEdit(s => s.Unpin((int)Whole(body, "index", -1)));
                break;
            case "melody_pin_all":
                MelodyEdit(s => s.PinAll());
                break;
            case "melody_reset":
                MelodyEdit(s => s.Reset());
                break;
            case "melody_undo":
                MelodyUndo();
                break;
            case "melody_redo":
                MelodyRedo();
                break;
            case "melody_audition":
                AuditionNoteAt(Whole(body, "frame", wave?.Cursor ?? 0));
                break;
            case "melody_play":
            {
                // A missing "what", and any value other than stop or loop, plays the melody once.
                var what = body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                           body.TryGetProperty("what", out var w)
                    ? w.GetString() ?? "melody"
                    : "melody";
                if (what == "stop") StopPreview();
                else if (what == "loop") PlayMelodyLoop();
                else return PlayMelody();
                break;
            }
            case "melody_make":
            {
                // Optional target: a channel id (or name).
                Channel captured = null;
                // A target is looked up only when it is a string, so a non-string target falls
                // back to a new channel.
                if (body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    body.TryGetProperty("target", out var t) &&
                    t.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    string name = t.GetString() ?? "";
                    // Matches a channel's id, compared as text, or its name; the first match in
                    // channel order wins.
                    captured = model.Song?.Channels.FirstOrDefault(
                        c => c.Id.ToString() == name || c.Name == name);
                    // An unknown target stops here, before any channel is made.
                    if (captured == null) return $"no channel \"{name}\" (target is a channel's id or name; leave it out for a new channel)";
                }

                string said = MakeMelody(captured);
                Report(said);
                // The verdict is reported in every case, but only a verdict that starts with
                // "Sequenced" counts as success; any other is returned as the error.
                if (!said.StartsWith("Sequenced", System.StringComparison.Ordinal)) return said;
                break;
            }
            default:
                return "unknown melody op; try melody (on), melody_settings (energyDb, twm, grid, " +
                       "minNote, pitchHold, reader), melody_add (frame, midi), melody_move (index, " +
                       "frame), melody_end (index, frame), melody_pitch (index, midi), melody_remove, " +
                       "melody_pin, melody_unpin (index), melody_pin_all, melody_reset, melody_undo, " +
                       "melody_redo, melody_audition (frame), melody_play (what: melody|loop|stop) or " +
                       "melody_make (target)";
        }
        return null;
    }

    /// <summary>The melody part of the editor panel's state report: the mode, the settings, the
    /// detected notes (times, pitches, names, pinned flags), the front end and the instrument's
    /// root, the residual and the verdict, and what is previewing.</summary>
    private string MelodyStateJson()
    {
        // Built by hand; numbers use the invariant culture so the decimal point stays '.' in every
        // locale.
        var sb = new System.Text.StringBuilder("{");
        sb.Append($"\"on\":{(melodyWanted ? "true" : "false")}");
        sb.Append($",\"ready\":{(melody != null ? "true" : "false")}");
        sb.Append($",\"detected\":{(melody?.Detected == true ? "true" : "false")}");
        // Serialized so that a null verdict becomes JSON null and any quotes in it are escaped.
        sb.Append($",\"lastMake\":{System.Text.Json.JsonSerializer.Serialize(melodyLastMake)}");

        // Shows the live session's settings once the session exists, otherwise the pending static
        // settings that the next session will use.
        var s = melody?.Settings ?? melodySettings;
        sb.Append($",\"settings\":{{\"energyDb\":{s.MinEnergyDb.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                  $",\"twm\":{s.MaxTwm.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                  $",\"grid\":{s.MaxGridDeviation.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                  $",\"minNote\":{s.MinHoldSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                  $",\"pitchHold\":{s.PitchJumpCost.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                  $",\"reader\":{System.Text.Json.JsonSerializer.Serialize(s.Reader.ToString().ToLowerInvariant())}}}");

        if (melody != null)
        {
            // Bpm and velocities use up to three decimals, so 120.0 is written as 120.
            sb.Append($",\"bpm\":{melody.Bpm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
            sb.Append($",\"region\":[{melody.RegionStart},{melody.RegionEnd}]");
            sb.Append(",\"notes\":[");
            for (int i = 0; i < melody.Notes.Count; i++)
            {
                var n = melody.Notes[i];
                sb.Append(i > 0 ? "," : "");
                // A note is pinned only when its kind is Pinned; start and end are written as the
                // session stores them.
                sb.Append($"{{\"start\":{n.Start},\"end\":{n.End},\"midi\":{n.Midi},\"name\":\"{ValueUnits.NoteName(n.Midi)}\",\"velocity\":{n.Velocity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)},\"pinned\":{(n.Kind == MelodySequenceSession.NoteKind.Pinned ? "true" : "false")}}}");
            }
            sb.Append(']');
            sb.Append($",\"canUndo\":{(melody.CanUndo ? "true" : "false")}");

            // Detection details are added only after a detection result exists, so a report can
            // carry notes without a front end or verdict.
            var det = melody.Detection;
            if (det != null)
            {
                sb.Append($",\"frontEnd\":{System.Text.Json.JsonSerializer.Serialize(det.FrontEnd)}");
                // Written as JSON null when the detection found no instrument.
                sb.Append($",\"sampleRoot\":{(det.Instrument?.RootMidi.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "null")}");
                sb.Append($",\"residualDb\":{det.ResidualDb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
                sb.Append($",\"verdict\":{System.Text.Json.JsonSerializer.Serialize(det.Verdict.ToString().ToLowerInvariant())}");
                sb.Append($",\"detectSeconds\":{melodyLastDetectSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
            }
        }

        // Reported whether or not the session exists, so a preview can be seen and stopped from
        // the report.
        sb.Append($",\"previewing\":{System.Text.Json.JsonSerializer.Serialize(MelodyPreviewing)}");
        sb.Append('}');
        return sb.ToString();
    }
}
