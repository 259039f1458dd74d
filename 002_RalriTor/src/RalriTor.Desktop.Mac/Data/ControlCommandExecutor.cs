/*
 * Handles control commands that drive the desktop window, the settings and synthetic mouse and
 * keyboard input. Window and settings commands finish at once: they read the JSON body and answer
 * through Complete with a JSON result and an HTTP-style status. Input commands validate the body,
 * store the gesture in shared static fields (gestureKind, gestureCommand, gestureStep,
 * coordinates, modifiers) and call AdvanceGesture, which dispatches to a per-kind Advance method.
 * Mouse-down finishes in one call, scroll takes two steps and a drag-move completes only once its
 * stopwatch fraction reaches 1. The held* mouse fields outlive each gesture, so a mousedown, later
 * drag-moves and a mouseup act on one shared pointer position and button state.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace RalriTor.Data;

public static partial class ControlCommandExecutor
{

    /// <summary>
    /// Maps one window action to a WindowControlBridge call. Missing or unparseable coordinates
    /// answer 400 before the bridge is called, a false result answers 500, and success answers 200
    /// with the current window state.
    /// </summary>
    private static void SetWindowState(ControlCommand cmd)
    {
        // "op" is read only when "action" is absent, because a present "action" ends the || chain.
        // A non-string "action", or a body that is not an object, leaves the action as "", which
        // falls to the default 400.
        var action = cmd.Body.ValueKind == JsonValueKind.Object
            && (cmd.Body.TryGetProperty("action", out var a) || cmd.Body.TryGetProperty("op", out a))
            && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";

        bool ok;
        switch (action)
        {
            case "maximize":
                ok = WindowControlBridge.Maximize();
                break;
            case "minimize":
                ok = WindowControlBridge.Minimize();
                break;
            case "restore":
                ok = WindowControlBridge.Restore();
                break;
            case "focus":
                ok = WindowControlBridge.Focus();
                // A refused focus gets its own 500 that also reports whether the app is active, so
                // a caller can tell a refusal from a generic failure.
                if (!ok)
                {
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":\"focus refused: another window kept the foreground\",\"windowActive\":"
                        + (WindowControlBridge.IsAppActive(false) ? "true" : "false") + "}",
                        500));
                    return;
                }
                break;
            case "move":
                // Both coordinates must read as integers. If either is missing, the bridge is
                // never called.
                if (!TryGetInt(cmd.Body, "x", out var mx) || !TryGetInt(cmd.Body, "y", out var my))
                {
                    Complete(cmd, ControlResult.Json("{\"error\":\"move requires x,y\"}", 400));
                    return;
                }
                ok = WindowControlBridge.Move(mx, my);
                break;
            case "resize":
                if (!TryGetInt(cmd.Body, "width", out var rw) || !TryGetInt(cmd.Body, "height", out var rh))
                {
                    Complete(cmd, ControlResult.Json("{\"error\":\"resize requires width,height\"}", 400));
                    return;
                }
                ok = WindowControlBridge.Resize(rw, rh);
                break;
            case "moveresize":
                // All four values are required. Any one missing or non-integer gives a single 400
                // naming the whole set.
                if (!TryGetInt(cmd.Body, "x", out var bx) || !TryGetInt(cmd.Body, "y", out var by)
                    || !TryGetInt(cmd.Body, "width", out var bw) || !TryGetInt(cmd.Body, "height", out var bh))
                {
                    Complete(cmd, ControlResult.Json("{\"error\":\"moveresize requires x,y,width,height\"}", 400));
                    return;
                }
                ok = WindowControlBridge.MoveResize(bx, by, bw, bh);
                break;
            default:
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize($"unknown window action \"{action}\"; send \"action\": maximize, minimize, restore, focus, move, resize or moveresize") + "}",
                    400));
                return;
        }

        // ok comes from whichever bridge call ran. Every early-return branch has already completed
        // the command.
        Complete(cmd, ok
            ? ControlResult.Json(BuildWindowStateJson(), 200)
            : ControlResult.Json("{\"error\":\"window action failed\"}", 500));
    }

    /// <summary>
    /// Only numbers and strings reach ControlArgs.TryReadInt. Booleans, null, arrays and objects
    /// fail here with value left at 0.
    /// </summary>
    private static bool TryGetInt(JsonElement obj, string prop, out int value)
    {
        value = 0;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(prop, out var el))
            return false;
        return (el.ValueKind == JsonValueKind.Number || el.ValueKind == JsonValueKind.String)
            && ControlArgs.TryReadInt(el, out value);
    }

    /// <summary>
    /// Builds one JSON object per setting, in ControlSettings.All order, with name, type and
    /// current value. A "choices" array is added only when the setting has a non-null Choices list.
    /// </summary>
    private static string BuildSettingsJson()
    {
        var arr = new JsonArray();
        foreach (var s in ControlSettings.All)
        {
            var obj = new JsonObject { ["name"] = s.Name, ["type"] = s.Type, ["value"] = s.GetValue() };
            if (s.Choices != null)
            {
                var choices = new JsonArray();
                foreach (var c in s.Choices) choices.Add(c);
                obj["choices"] = choices;
            }
            arr.Add(obj);
        }
        return arr.ToJsonString();
    }

    /// <summary>
    /// Looks up the setting by name and hands the raw JSON value to its SetValue. A missing name is
    /// looked up as "", and an unfound setting or a missing value answers 400.
    /// </summary>
    private static void SetSetting(ControlCommand cmd)
    {
        var name = cmd.Body.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        var desc = ControlSettings.Find(name);
        if (desc == null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"unknown setting\"}", 400));
            return;
        }
        if (!cmd.Body.TryGetProperty("value", out var value))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"settings requires value\"}", 400));
            return;
        }
        try
        {
            desc.SetValue(value, RalriTorGame.Current!);
        }
        catch (Exception ex)
        {
            // Any exception from SetValue, such as a value of the wrong shape, becomes a 400 whose
            // message is JSON-serialized so the reply stays valid.
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
            return;
        }
        Complete(cmd, ControlResult.Json("{\"ok\":true}", 200));
    }

    /// <summary>
    /// Refuses with 409 when a pointer command would target the window while it is
    /// minimized or has no usable size, so the input is not injected where it cannot land.
    /// </summary>
    private static bool RefusePointerInputWithNowhereToLand(ControlCommand cmd)
    {
        // Commands that are not pointer input return false at once, so the caller goes on to run
        // them.
        if (!ControlPointerGate.IsPointerPath(cmd.Path, cmd.Method))
            return false;

        bool minimized = WindowControlBridge.GetState().Iconic;
        // With no root window the size is reported as -1 by -1, so Refusal sees a size that is not
        // positive.
        var rootSize = StaticResources.RootWindow is { } root
            ? root.GetSize()
            : new TVVector(-1, -1);
        var refusal = ControlPointerGate.Refusal(minimized, rootSize.X, rootSize.Y);
        // A null refusal means the pointer input may go ahead.
        if (refusal == null)
            return false;

        // The minimized flag rides along as structured data, not just in the message, so
        // an agent can branch on it instead of string-matching the reason.
        Complete(cmd, ControlResult.Json(
            new JsonObject { ["error"] = refusal, ["minimized"] = minimized }.ToJsonString(),
            409));
        // True tells the caller that this command is already completed with 409.
        return true;
    }

    /// <summary>
    /// On a bad position, TryReadXY has zeroed gestureX and gestureY before the 400, so only the
    /// coordinates of any earlier gesture are overwritten.
    /// </summary>
    private static void StartClick(ControlCommand cmd)
    {
        if (!TryReadXY(cmd, out gestureX, out gestureY))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"click requires x,y (or a resolvable name)\"}", 400));
            return;
        }
        // A right click happens only when "right" is the JSON literal true. The string "true" does
        // not count.
        gestureRightButton = ReadBool(cmd, "right");
        // These modifiers are re-asserted by AdvanceGesture on each call while the click runs.
        heldModifiers = ReadModifiers(cmd);
        gestureKind = GestureKind.Click;
        gestureCommand = cmd;
        gestureStep = 0;
        AdvanceGesture();
    }

    private static void StartMove(ControlCommand cmd)
    {
        if (!TryReadXY(cmd, out gestureX, out gestureY))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"move requires x,y\"}", 400));
            return;
        }
        // A missing or non-number "seconds" leaves 0. A negative number is clamped to 0.
        moveSeconds = 0;
        if (cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("seconds", out var moveSec)
            && moveSec.ValueKind == JsonValueKind.Number)
        {
            // Moves without a positive duration skip the glide (the stopwatch stays null).
            moveSeconds = Math.Max(0, moveSec.GetSingle());
        }
        // A null stopwatch marks an instant move. Only a positive duration starts timing.
        moveStopwatch = moveSeconds > 0 ? Stopwatch.StartNew() : null;
        gestureKind = GestureKind.Move;
        gestureCommand = cmd;
        gestureStep = 0;
        AdvanceGesture();
    }

    /// <summary>
    /// Stores the press position and buttons in the held* fields that outlive this gesture, so a
    /// later drag-move starts its glide from here.
    /// </summary>
    private static void StartMouseDown(ControlCommand cmd)
    {
        if (!TryReadXY(cmd, out gestureX, out gestureY))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"mousedown requires x,y (or a resolvable name)\"}", 400));
            return;
        }
        heldMouseX = gestureX;
        heldMouseY = gestureY;
        heldButtonDown = true;
        // With "middle" or "right" set, HeldState presses that button instead of the left one.
        heldMiddleDown = ReadBool(cmd, "middle");
        heldRightDown = ReadBool(cmd, "right");
        heldSinceStopwatch = Stopwatch.StartNew();
        heldModifiers = ReadModifiers(cmd);
        gestureKind = GestureKind.MouseDown;
        gestureCommand = cmd;
        gestureStep = 0;
        AdvanceGesture();
    }

    private static void StartDragMove(ControlCommand cmd)
    {
        if (!TryReadXY(cmd, out var tx, out var ty))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"mousemove requires x,y (or a resolvable name)\"}", 400));
            return;
        }
        // Modifiers held for the whole glide, the same way a click's modifiers are.
        if (cmd.Body.ValueKind == JsonValueKind.Object
            && (cmd.Body.TryGetProperty("alt", out _)
                || cmd.Body.TryGetProperty("ctrl", out _) || cmd.Body.TryGetProperty("control", out _)
                || cmd.Body.TryGetProperty("shift", out _)))
        {
            heldModifiers = ReadModifiers(cmd);
            StaticResources.InputManager.SetSyntheticKeyboardState(
                heldModifiers.Length == 0 ? (KeyboardState?)null : new KeyboardState(heldModifiers));
        }
        // The glide takes 0.3 seconds unless "seconds" or "speed" says otherwise.
        float secs = 0.3f;
        if (cmd.Body.ValueKind == JsonValueKind.Object &&
            cmd.Body.TryGetProperty("seconds", out var sec))
        {
            secs = sec.GetSingle();
        }
        if (cmd.Body.ValueKind == JsonValueKind.Object &&
            cmd.Body.TryGetProperty("speed", out var spd))
        {
            // A positive speed overrides "seconds". From (100,100) to (400,500) the distance is
            // 500, so speed 1000 gives 0.5 s. A speed of zero or less keeps the seconds value.
            float speed = spd.GetSingle();
            if (speed > 0)
                secs = Vector2.Distance(new Vector2(heldMouseX, heldMouseY), new Vector2(tx, ty)) / speed;
        }

        // The glide starts from the last held position, not the real cursor, so it continues from
        // the previous mousedown or drag-move.
        dragMoveStartX = heldMouseX;
        dragMoveStartY = heldMouseY;
        dragMoveTargetX = tx;
        dragMoveTargetY = ty;
        // A negative or zero duration makes AdvanceDragMove jump to the target and finish on its
        // first call.
        dragMoveSeconds = Math.Max(0, secs);
        dragMoveStopwatch = Stopwatch.StartNew();
        gestureKind = GestureKind.DragMove;
        gestureCommand = cmd;
        gestureStep = 0;
        AdvanceGesture();
    }

    /// <summary>
    /// Reads nothing from the body. The release works from the held* state left by earlier pointer
    /// commands.
    /// </summary>
    private static void StartMouseUp(ControlCommand cmd)
    {
        gestureKind = GestureKind.MouseUp;
        gestureCommand = cmd;
        gestureStep = 0;
        AdvanceGesture();
    }

    /// <summary>
    /// alt/ctrl/shift flags -&gt; the physical left modifier keys held across a gesture.
    /// Control is held when EITHER "ctrl" or "control" is set true.
    /// </summary>
    private static Keys[] ReadModifiers(ControlCommand cmd)
    {
        // A non-object body yields no modifiers. Otherwise the order is alt, control, shift, so
        // {"shift":true,"ctrl":true} gives [LeftControl, LeftShift].
        if (cmd.Body.ValueKind != JsonValueKind.Object)
            return Array.Empty<Keys>();
        var keys = new System.Collections.Generic.List<Keys>();
        if (ReadBool(cmd, "alt")) keys.Add(Keys.LeftAlt);
        if (ReadBool(cmd, "ctrl") || ReadBool(cmd, "control")) keys.Add(Keys.LeftControl);
        if (ReadBool(cmd, "shift")) keys.Add(Keys.LeftShift);
        return keys.ToArray();
    }

    private static void StartScroll(ControlCommand cmd)
    {
        if (!TryReadXY(cmd, out gestureX, out gestureY))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"scroll requires x,y (or a resolvable name)\"}", 400));
            return;
        }
        // The default delta applies when "delta" is absent or not an integer. A negative delta is
        // passed through unchanged.
        gestureScrollDelta = 120; // one notch up
        // Ctrl and shift count only when they are the JSON literal true.
        gestureScrollCtrl = cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("ctrl", out var sc) && sc.ValueKind == JsonValueKind.True;
        gestureScrollShift = cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("shift", out var sh) && sh.ValueKind == JsonValueKind.True;
        if (ControlArgs.TryReadInt(cmd.Body, "delta", out var d))
            gestureScrollDelta = d;
        gestureKind = GestureKind.Scroll;
        gestureCommand = cmd;
        gestureStep = 0;
        AdvanceGesture();
    }

    private static void StartKey(ControlCommand cmd)
    {
        // Named keys: body "keys" is a list of XNA Keys names, each optionally prefixed
        // with "+"-joined modifiers. Named keys take precedence over "text".
        var names = ControlArgs.ReadKeyNames(cmd.Body);
        if (names != null)
        {
            // sequence, keyAlts and keyExtras are filled together, one entry per name, so index i
            // in each describes the same key.
            var sequence = new System.Collections.Generic.List<(Keys, bool, bool)>();
            var keyAlts = new System.Collections.Generic.List<bool>();
            var keyExtras = new System.Collections.Generic.List<Keys[]>();
            foreach (string kn in names)
            {
                string remainder = kn;
                bool kShift = false, kCtrl = false, kAlt = false;
                // Leading modifiers peel off in any order so "shift+ctrl+Q" works the same
                // as "ctrl+shift+Q". Modifier words are not key names (XNA Keys has no
                // "Ctrl" entry), so a leading alt/ctrl/shift is never mistaken for a key.
                var extra = new System.Collections.Generic.List<Keys>();
                // A '+' at index 0 does not match, so a name starting with '+' is parsed whole as
                // a key. "ctrl+shift+Q" peels "ctrl", then "shift", leaving "Q".
                while (remainder.IndexOf('+') is > 0 and int plusIndex)
                {
                    string word = remainder[..plusIndex].Trim().ToLowerInvariant();
                    if (word == "ctrl" || word == "control")
                        kCtrl = true;
                    else if (word == "shift")
                        kShift = true;
                    else if (word == "alt")
                        kAlt = true;
                    else if (PhysicalModifier(word) is { } physical)
                        extra.Add(physical);
                    else
                        break;
                    remainder = remainder[(plusIndex + 1)..].Trim();
                }
                // Keys.None is rejected even though it parses. The error quotes the full name as
                // sent, modifiers included.
                if (!Enum.TryParse(remainder, ignoreCase: true, out Keys key) || key == Keys.None)
                {
                    Complete(cmd, ControlResult.Json(
                        "{\"error\":" + JsonSerializer.Serialize($"unknown key name \"{kn}\" (names are XNA Keys values: Escape, Enter, Left, F5, A...)") + "}",
                        400));
                    return;
                }
                sequence.Add((key, kShift, kCtrl));
                keyAlts.Add(kAlt);
                keyExtras.Add(extra.ToArray());
            }
            // An empty "keys" list answers 400 rather than falling through to the text path.
            if (sequence.Count == 0)
            {
                Complete(cmd, ControlResult.Json(
                    "{\"error\":" + JsonSerializer.Serialize("key needs \"keys\":[\"Escape\",\"ctrl+s\"] (named keys; \"key\" is accepted too) or \"text\":\"...\" (characters to type)") + "}",
                    400));
                return;
            }
            BeginKeyGesture(cmd, sequence.ToArray(), keyAlts.ToArray(), keyExtras.ToArray());
            return;
        }

        // Legacy char path: body "text" is the characters to type, one synthesized
        // press/release per character.
        string text;
        // A missing "text" and a null string both become "" and answer 400 below.
        if (cmd.Body.ValueKind != JsonValueKind.Object || !cmd.Body.TryGetProperty("text", out var t))
            text = "";
        else
            text = t.GetString() ?? "";
        if (text.Length == 0)
        {
            Complete(cmd, ControlResult.Json(
                "{\"error\":" + JsonSerializer.Serialize("key needs \"keys\":[\"Escape\",\"ctrl+s\"] (named keys; \"key\" is accepted too) or \"text\":\"...\" (characters to type)") + "}",
                400));
            return;
        }
        // Ctrl is never set on this path, and the alt and extra arrays stay null.
        var seq = new (Keys, bool, bool)[text.Length];
        for (int i = 0; i < seq.Length; i++)
        {
            if (TryMapChar(text[i], out var k, out var sh))
                seq[i] = (k, sh, false);
            else
                seq[i] = (Keys.None, false, false);
        }
        BeginKeyGesture(cmd, seq);
    }

    /// <summary>
    /// A chord's modifier word as the physical XNA key to hold for the chord: rctrl,
    /// rcontrol, rshift, ralt, or a Keys name from LeftShift to RightAlt; null otherwise.
    /// </summary>
    private static Keys? PhysicalModifier(string name) => name switch
    {
        "rctrl" or "rcontrol" => Keys.RightControl,
        "rshift" => Keys.RightShift,
        "ralt" => Keys.RightAlt,
        _ when Enum.TryParse(name, ignoreCase: true, out Keys k) && k >= Keys.LeftShift && k <= Keys.RightAlt => k,
        _ => null,
    };

    /// <summary>
    /// alt and extra are null on the text path, so readers must allow for that. All gesture fields
    /// are set before AdvanceGesture runs the first step.
    /// </summary>
    private static void BeginKeyGesture(
        ControlCommand cmd,
        (Keys Key, bool Shift, bool Ctrl)[] sequence,
        bool[] alt = null,
        Keys[][] extra = null)
    {
        gestureKeysExtra = extra;
        gestureKind = GestureKind.Key;
        gestureCommand = cmd;
        gestureKeys = sequence;
        gestureKeysAlt = alt;
        // Resets the position in the key sequence, so a new key gesture always starts from its
        // first key.
        gestureCharIndex = 0;
        gestureStep = 0;
        AdvanceGesture();
    }

    /// <summary>
    /// Returns "" for a missing or non-string value. ReadString below returns null in the same
    /// cases.
    /// </summary>
    private static string ReadText(ControlCommand cmd, string name) =>
        cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? ""
                : "";

    /// <summary>
    /// Returns Guid.Empty when the value is missing, is not a string or does not parse.
    /// </summary>
    private static Guid ReadGuid(ControlCommand cmd, string name)
    {
        if (cmd.Body.ValueKind != JsonValueKind.Object || !cmd.Body.TryGetProperty(name, out var el))
            return Guid.Empty;
        return el.ValueKind == JsonValueKind.String && Guid.TryParse(el.GetString(), out var g)
            ? g
            : Guid.Empty;
    }

    /// <summary>
    /// Anything ControlArgs.TryReadInt cannot read, including a missing property, returns fallback.
    /// </summary>
    private static int ReadInt(ControlCommand cmd, string name, int fallback)
    {
        if (cmd.Body.ValueKind != JsonValueKind.Object || !cmd.Body.TryGetProperty(name, out var el))
            return fallback;
        return ControlArgs.TryReadInt(el, out var n) ? n : fallback;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. The string is parsed with double.TryParse's
    /// default culture-sensitive rules.
    /// </summary>
    private static double ReadDouble(ControlCommand cmd, string name, double fallback)
    {
        if (cmd.Body.ValueKind != JsonValueKind.Object || !cmd.Body.TryGetProperty(name, out var el))
            return fallback;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var n))
            return n;
        return el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), out var s)
            ? s
            : fallback;
    }

    /// <summary>
    /// True only for the JSON literal true, so missing, false, "true" and 1 all read as false.
    /// </summary>
    private static bool ReadBool(ControlCommand cmd, string name) =>
        cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Unlike the two-argument overload, a missing or non-boolean value yields fallback instead of
    /// false.
    /// </summary>
    private static bool ReadBool(ControlCommand cmd, string name, bool fallback)
    {
        if (cmd.Body.ValueKind != JsonValueKind.Object || !cmd.Body.TryGetProperty(name, out var el))
            return fallback;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback,
        };
    }

    private static string ReadString(ControlCommand cmd, string name) =>
        cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;

    /// <summary>
    /// Explicit coordinates win. If x and y are both present but either fails to read, the result
    /// is false without trying a name or text lookup.
    /// </summary>
    private static bool TryReadXY(ControlCommand cmd, out int x, out int y)
    {
        x = y = 0;
        if (cmd.Body.ValueKind != JsonValueKind.Object)
            return false;
        // When only one of x or y is present, the code falls through to the name and text lookups.
        if (cmd.Body.TryGetProperty("x", out var xe) && cmd.Body.TryGetProperty("y", out var ye))
            return ControlArgs.TryReadInt(xe, out x) && ControlArgs.TryReadInt(ye, out y);

        Element found = null;
        if (cmd.Body.TryGetProperty("name", out var ne))
            found = FindByName(StaticResources.RootWindow, ne.GetString());
        // Text is searched only when no "name" was given or the name matched nothing.
        if (found is null && cmd.Body.TryGetProperty("text", out var te))
            found = FindByText(StaticResources.RootWindow, te.GetString());
        if (found is null)
            return false;

        var pos = found.GetActualXnaPosition();
        var size = found.GetSize();
        // Targets the element's center: position (10,20) with size (100,40) gives (60,40).
        x = (int)(pos.X + size.X / 2);
        y = (int)(pos.Y + size.Y / 2);
        return true;
    }

    /// <summary>
    /// Depth-first, parent before children, in Items order. Returns the first element whose
    /// ElementName equals name exactly, with case-sensitive comparison.
    /// </summary>
    private static Element FindByName(Element root, string name)
    {
        if (root is null || string.IsNullOrEmpty(name))
            return null;
        if (root.ElementName == name)
            return root;
        var children = root.Children;
        if (children is null)
            return null;
        foreach (var child in children.Items)
        {
            var hit = FindByName(child, name);
            if (hit is not null)
                return hit;
        }
        return null;
    }

    /// <summary>
    /// Gathers every matching element with its match kind and visibility. ControlArgs.PickTextMatch
    /// then returns an index into those parallel lists, and -1 means none.
    /// </summary>
    private static Element FindByText(Element root, string text)
    {
        if (root is null || string.IsNullOrEmpty(text))
            return null;
        var elements = new System.Collections.Generic.List<Element>();
        var candidates = new System.Collections.Generic.List<(TextMatch Kind, bool Visible)>();
        CollectTextMatches(root, text, ancestorsVisible: true, elements, candidates);
        int picked = ControlArgs.PickTextMatch(candidates);
        return picked >= 0 ? elements[picked] : null;
    }

    private static void CollectTextMatches(
        Element element,
        string text,
        bool ancestorsVisible,
        System.Collections.Generic.List<Element> elements,
        System.Collections.Generic.List<(TextMatch Kind, bool Visible)> candidates)
    {
        // Visibility is ANDed down the tree, so a visible child of a hidden parent counts as
        // hidden.
        bool visible = ancestorsVisible && element.Visible;
        if (element.HasTrait<GustUI.Traits.TextTrait>())
        {
            var match = ControlArgs.MatchText(element.ElementTrait<GustUI.Traits.TextTrait>().Value()?.Text, text);
            if (match != TextMatch.None)
            {
                elements.Add(element);
                candidates.Add((match, visible));
            }
        }
        var children = element.Children;
        if (children is null)
            return;
        // Hidden subtrees are still searched, so their matches stay candidates and PickTextMatch
        // weighs the visible flag.
        foreach (var child in children.Items)
            CollectTextMatches(child, text, visible, elements, candidates);
    }

    private static void AdvanceGesture()
    {
        var input = StaticResources.InputManager;

        // Modifiers held for the gesture are re-asserted on every tick; key gestures
        // drive the keyboard state themselves.
        if (heldModifiers.Length > 0 && gestureKind != GestureKind.Key)
            input.SetSyntheticKeyboardState(new KeyboardState(heldModifiers));

        // Each Advance method either finishes the gesture through FinishGesture or leaves it open
        // for a later call.
        switch (gestureKind)
        {
            case GestureKind.Click:
                AdvanceClick(input);
                break;
            case GestureKind.Move:
                AdvanceMove(input);
                break;
            case GestureKind.Key:
                AdvanceKey(input);
                break;
            case GestureKind.MouseDown:
                AdvanceMouseDown(input);
                break;
            case GestureKind.DragMove:
                AdvanceDragMove(input);
                break;
            case GestureKind.MouseUp:
                AdvanceMouseUp(input);
                break;
            case GestureKind.Scroll:
                AdvanceScroll(input);
                break;
        }
    }

    private static void AdvanceScroll(InputManager input)
    {
        // Two ticks: the first injects the wheel step at the target, the second syncs the
        // scroll baseline and hands input back.
        if (gestureStep == 0)
        {
            // The injected wheel value is baseline plus delta: a baseline of 360 with delta 120
            // reports 480, and the input manager sees one notch.
            gestureScrollBaseline = input.CurrentMouseState.ScrollWheelValue;
            // The current left-button state is carried over so scrolling during a held press does
            // not release it.
            var pressState = input.CurrentMouseState.LeftButton;
            if (gestureScrollCtrl || gestureScrollShift)
            {
                var held = new System.Collections.Generic.List<Keys>();
                if (gestureScrollCtrl) held.Add(Keys.LeftControl);
                if (gestureScrollShift) held.Add(Keys.LeftShift);
                input.SetSyntheticKeyboardState(new KeyboardState(held.ToArray()));
            }
            input.SetSyntheticMouseState(new MouseState(
                gestureX,
                gestureY,
                gestureScrollBaseline + gestureScrollDelta,
                pressState,
                ButtonState.Released,
                ButtonState.Released,
                ButtonState.Released,
                ButtonState.Released));
            gestureStep++;
        }
        else
        {
            // Passes the pre-scroll wheel value back before dropping the synthetic mouse.
            input.SyncScrollBaseline(gestureScrollBaseline);
            input.SetSyntheticMouseState(null);
            // The keyboard override is cleared only if this scroll set it, leaving other synthetic
            // keyboard state alone.
            if (gestureScrollCtrl || gestureScrollShift)
                input.SetSyntheticKeyboardState(null);
            FinishGesture(ControlResult.Json("{\"ok\":true}", 200));
        }
    }

    /// <summary>
    /// Applies state to one button: left, unless a middle or right press is held, in which case
    /// that button gets state and left stays released. With both flags set, middle and right both
    /// get state.
    /// </summary>
    private static MouseState HeldState(int x, int y, int scroll, ButtonState state)
    {
        ButtonState left = heldMiddleDown || heldRightDown ? ButtonState.Released : state;
        ButtonState middle = heldMiddleDown ? state : ButtonState.Released;
        ButtonState right = heldRightDown ? state : ButtonState.Released;
        return new MouseState(x, y, scroll,
            left,
            middle,
            right,
            ButtonState.Released,
            ButtonState.Released);
    }

    /// <summary>
    /// Finishes in one call. The current wheel value is kept so the press causes no scroll. The
    /// synthetic pressed state is not cleared here, so the button stays down after the command
    /// completes.
    /// </summary>
    private static void AdvanceMouseDown(InputManager input)
    {
        int scroll = input.CurrentMouseState.ScrollWheelValue;
        input.SetSyntheticMouseState(HeldState((int)heldMouseX, (int)heldMouseY, scroll, ButtonState.Pressed));
        FinishGesture(ControlResult.Json("{\"ok\":true}", 200));
    }

    private static void AdvanceDragMove(InputManager input)
    {
        int scroll = input.CurrentMouseState.ScrollWheelValue;
        // The fraction of the glide done, capped at 1. With 0.5 s total and 0.2 s elapsed it is
        // 0.4, so from (100,100) to (400,500) the pointer sits at (220,260).
        float fraction = dragMoveSeconds <= 0
            ? 1
            : (float)Math.Min(1, dragMoveStopwatch.Elapsed.TotalSeconds / dragMoveSeconds);

        heldMouseX = MathHelper.Lerp(dragMoveStartX, dragMoveTargetX, fraction);
        heldMouseY = MathHelper.Lerp(dragMoveStartY, dragMoveTargetY, fraction);

        // When no button is held, the glide moves the pointer with every button released.
        ButtonState state = heldButtonDown ? ButtonState.Pressed : ButtonState.Released;
        input.SetSyntheticMouseState(HeldState((int)heldMouseX, (int)heldMouseY, scroll, state));

        // Calls before the fraction reaches 1 leave the command open, and the final call lands
        // exactly on the target.
        if (fraction >= 1)
            FinishGesture(ControlResult.Json("{\"ok\":true}", 200));
    }
}
