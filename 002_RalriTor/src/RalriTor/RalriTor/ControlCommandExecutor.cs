/*
 * Drives the app from remote control commands by feeding it synthetic mouse and keyboard state,
 * and answers read and write requests about its UI. Each Advance* method is called once per frame
 * for the gesture in progress; it posts one synthetic input state, moves gestureStep on, and at
 * the end clears its synthetic state and calls FinishGesture. FinishGesture resets the shared
 * gesture fields, puts back any held hover position, and completes the command. The other handlers
 * read the command's method and body and complete it with a JSON ControlResult. They share
 * heldHover, holdingInputLock and lastCommandAt, which ReleaseRealInputIfCallerWentAway and
 * InputStateJson read.
 */
using GustUI;
using GustUI.Elements;
using GustUI.Extensions;
using GustUI.Managers;
using GustUI.Resources;
using GustUI.TraitValues;
using GustUI.Traits;
using GustUI.Utilities.Chords;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using GustUI.Actions;
using UI.Windows.Story;
using Selbevex.Reaper;
using Selbevex.Core;
using AudioEngine;
using System.Text.Json.Serialization;

namespace RalriTor.Data;

/// <summary>
/// Control commands are played through the same inputs a human uses — a mouse position
/// for clicks and drags, characters for typing, and a per-frame advance. `game-control`
/// works by gesturing the UI, so every control test doubles as a mouse/keyboard test.
/// </summary>
public static partial class ControlCommandExecutor
{
    /// <summary>
    /// Two frames: step 0 releases every button at the held position and forgets the held-button
    /// state; the next call drops the synthetic mouse and finishes.
    /// </summary>
    static void AdvanceMouseUp(GustUI.Managers.InputManager input)
    {
        // The wheel is copied from the current state so the synthetic mouse does not report a jump
        // in scroll value.
        int wheel = input.CurrentMouseState.ScrollWheelValue;
        if (gestureStep == 0)
        {
            input.SetSyntheticMouseState(new MouseState((int)heldMouseX, (int)heldMouseY, wheel, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            heldButtonDown = false; heldMiddleDown = false; heldRightDown = false; heldSinceStopwatch = null;
            gestureStep++;
            return;
        }
        input.SetSyntheticMouseState(null);
        FinishGesture(ControlResult.Json("{\"ok\":true}"));
    }
    /// <summary>
    /// Three frames: press at the target, release at the same point, then hand the mouse back, so
    /// the UI sees a full down-then-up edge at one position.
    /// </summary>
    static void AdvanceClick(GustUI.Managers.InputManager input)
    {
        int wheel = input.CurrentMouseState.ScrollWheelValue;
        switch (gestureStep)
        {
            case 0:
                // A right click presses only the right button and leaves left released; otherwise
                // only the left button is pressed.
                input.SetSyntheticMouseState(new MouseState(gestureX, gestureY, wheel, gestureRightButton ? ButtonState.Released : ButtonState.Pressed, ButtonState.Released, gestureRightButton ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released));
                gestureStep = 1; break;
            case 1:
                input.SetSyntheticMouseState(new MouseState(gestureX, gestureY, wheel, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
                gestureStep = 2; break;
            default:
                input.SetSyntheticMouseState(null);
                FinishGesture(ControlResult.Json("{\"ok\":true}"));
                break;
        }
    }
    static void AdvanceMove(GustUI.Managers.InputManager input)
    {
        int wheel = input.CurrentMouseState.ScrollWheelValue;
        // The held button persists — gestures do not release it between steps.
        ButtonState held = input.CurrentMouseState.LeftButton;
        // With a move duration set, the position is posted again every frame until moveSeconds
        // have elapsed on moveStopwatch; without one, only step 0 posts it.
        bool holdingAfterMove = moveStopwatch is not null
            && moveStopwatch.Elapsed.TotalSeconds < moveSeconds;
        // Step 0 always posts the position once, so even a zero-length move is seen for at least
        // one frame.
        if (gestureStep == 0 || holdingAfterMove)
        {
            // Middle and right buttons are copied from the current state too, so a drag with any
            // button keeps that button down across the move.
            input.SetSyntheticMouseState(new MouseState(gestureX, gestureY, wheel, held, input.CurrentMouseState.MiddleButton, input.CurrentMouseState.RightButton, ButtonState.Released, ButtonState.Released));
            gestureStep++;
            return;
        }
        moveStopwatch = null;
        input.SetSyntheticMouseState(null);
        FinishGesture(ControlResult.Json("{\"ok\":true}"));
    }
    /// <summary>
    /// Types one gestureKeys entry per two frames: press on step 0, release on step 1, then the
    /// next entry. For "Ab" the frames are A+LeftShift, none, B, none, and then the finishing call.
    /// </summary>
    static void AdvanceKey(GustUI.Managers.InputManager input)
    {
        // Reaching the end of the key list, including an empty list, lifts the synthetic keyboard
        // and completes the command.
        if (gestureCharIndex >= gestureKeys!.Length)
        {
            input.SetSyntheticKeyboardState(null);
            FinishGesture(ControlResult.Json("{\"ok\":true}"));
            return;
        }

        var (key, shift, ctrl) = gestureKeys[gestureCharIndex];
        if (gestureStep == 0)
        {
            Keys[] pressed;
            // A Keys.None entry presses nothing, so it spends its two frames as a pause.
            if (key == Keys.None)
            {
                pressed = Array.Empty<Keys>();
            }
            else
            {
                var keys = new List<Keys> { key };
                if (shift)
                    keys.Add(Keys.LeftShift);
                if (ctrl)
                    keys.Add(Keys.LeftControl);
                // The Alt and extra-key arrays are optional and may be shorter than gestureKeys;
                // indexes past their end add nothing.
                if (gestureKeysAlt != null && gestureCharIndex < gestureKeysAlt.Length && gestureKeysAlt[gestureCharIndex])
                    keys.Add(Keys.LeftAlt);
                if (gestureKeysExtra != null && gestureCharIndex < gestureKeysExtra.Length)
                    keys.AddRange(gestureKeysExtra[gestureCharIndex]);
                pressed = keys.ToArray();
            }
            input.SetSyntheticKeyboardState(new KeyboardState(pressed));
            gestureStep = 1;
        }
        else
        {
            // An empty KeyboardState rather than null keeps the keyboard synthetic between
            // entries, so the real keyboard cannot interleave with the typed text.
            input.SetSyntheticKeyboardState(new KeyboardState());
            gestureStep = 0;
            gestureCharIndex++;
        }
    }
    
    /// <summary>
    /// Maps a character to a key plus Shift on a US layout. Returns false with Keys.None for
    /// anything it cannot type.
    /// </summary>
    static bool TryMapChar(char c, out Keys key, out bool shift)
    {
        shift = false;
        // Letters rely on Keys.A through Keys.Z being consecutive: 'c' gives Keys.A + 2, which is
        // Keys.C.
        if (c is >= 'a' and <= 'z') { key = Keys.A + (c - 'a'); return true; }
        if (c is >= 'A' and <= 'Z') { key = Keys.A + (c - 'A'); shift = true; return true; }
        if (c is >= '0' and <= '9') { key = Keys.D0 + (c - '0'); return true; }

        // Each shifted digit's index in this string is the digit it sits on: '@' is at index 2, so
        // it becomes D2 with Shift.
        int digit = ")!@#$%^&*(".IndexOf(c);
        if (digit >= 0) { key = Keys.D0 + digit; shift = true; return true; }

        switch (c)
        {
            case ' ': key = Keys.Space; return true;
            case '-': key = Keys.OemMinus; return true;
            case '_': key = Keys.OemMinus; shift = true; return true;
            case '=': key = Keys.OemPlus; return true;
            case '+': key = Keys.OemPlus; shift = true; return true;
            case '.': key = Keys.OemPeriod; return true;
            case '>': key = Keys.OemPeriod; shift = true; return true;
            case ',': key = Keys.OemComma; return true;
            case '<': key = Keys.OemComma; shift = true; return true;
            case '/': key = Keys.OemQuestion; return true;
            case '?': key = Keys.OemQuestion; shift = true; return true;
            case ';': key = Keys.OemSemicolon; return true;
            case ':': key = Keys.OemSemicolon; shift = true; return true;
            case '\'': key = Keys.OemQuotes; return true;
            case '"': key = Keys.OemQuotes; shift = true; return true;
            case '`': key = Keys.OemTilde; return true;
            case '~': key = Keys.OemTilde; shift = true; return true;
            case '[': key = Keys.OemOpenBrackets; return true;
            case '{': key = Keys.OemOpenBrackets; shift = true; return true;
            case ']': key = Keys.OemCloseBrackets; return true;
            case '}': key = Keys.OemCloseBrackets; shift = true; return true;
            case '\\': key = Keys.OemPipe; return true;
            case '|': key = Keys.OemPipe; shift = true; return true;
            // Newline and backspace map to Enter and Back, so typed text can submit and erase.
            case '\n': key = Keys.Enter; return true;
            case '\b': key = Keys.Back; return true;
            default: key = Keys.None; return false;
        }
    }

    /// <summary>
    /// Clears all gesture state before completing, so whatever resumes on the completion sees no
    /// gesture in progress and can start another.
    /// </summary>
    static void FinishGesture(ControlResult result)
    {
        ControlCommand cmd = gestureCommand;
        // A mouse gesture that pressed modifiers finishes with them lifted.
        if (heldModifiers.Length > 0 && gestureKind is GestureKind.MouseUp or GestureKind.Click)
        {
            heldModifiers = Array.Empty<Keys>();
            GustUI.Resources.StaticResources.InputManager.SetSyntheticKeyboardState(null);
        }
        gestureKind = GestureKind.None;
        gestureCommand = null;
        gestureKeys = null;
        gestureKeysAlt = null;
        gestureKeysExtra = null;
        moveStopwatch = null;
        moveSeconds = 0;
        // A gesture done with the shared mouse gives it back at the held hover position, if any.
        if (heldHover is { } hover)
            GustUI.Resources.StaticResources.InputManager.SetSyntheticMouseState(hover);
        Complete(cmd, result);
    }
    /// <summary>
    /// Uses TrySetResult, so a command that already has a result is not given a second one.
    /// </summary>
    static void Complete(ControlCommand cmd, ControlResult result) => cmd.Completion.TrySetResult(result);
    /// <summary>
    /// GET returns script status since the "since" value (default 0). POST can stop the running
    /// script, or start one from "source" or from a file at "path".
    /// </summary>
    static void RunScript(ControlCommand cmd)
    {
        if (cmd.Method != "POST")
        {
            Complete(cmd, ControlResult.Json(LuaScriptHost.StatusJson(ReadInt(cmd, "since", 0))));
            return;
        }

        if (ReadBool(cmd, "stop"))
        {
            // Reports whether Stop found anything to stop as the "ok" value.
            Complete(cmd, ControlResult.Json("{\"ok\":" + (LuaScriptHost.Stop() ? "true" : "false") + "}"));
            return;
        }
        
        if (!LuaScriptHost.Supported)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"scripting is desktop-only for now\"}", 501));
            return;
        }

        // Source wins; otherwise read a file so `--data-binary @thread.lua` works from a shell.
        string? source = ReadString(cmd, "source");
        string? path = ReadString(cmd, "path");
        // A path is only read when source is blank; a read failure answers 400 with the path and
        // the exception message.
        if (string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(path))
        {
            try { source = File.ReadAllText(path); }
            catch (Exception ex) { Complete(cmd, ControlResult.Json($"{{\"error\":{JsonSerializer.Serialize($"could not read {path}: {ex.Message}")}}}", 400)); return; }
        }
        if (string.IsNullOrWhiteSpace(source))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"script needs source or path\"}", 400));
            return;
        }

        // With wait (the default) the command goes to the host, which completes it later. Detached
        // runs are answered here with the run id.
        bool wait = ReadBool(cmd, "wait", true);
        string? name = ReadString(cmd, "name");
        // Only a missing name falls back: first the file name of path, then "script" when there is
        // no path.
        if (name is null)
        {
            name = Path.GetFileName(path ?? "");
            if (string.IsNullOrEmpty(name))
                name = "script";
        }
        string? id = LuaScriptHost.Start(source, name, wait ? cmd : null);
        // A null id means the host refused to start, which is answered as 409.
        if (id is null)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"a script is already running - POST /script {\\\"stop\\\":true} first\"}", 409));
            return;
        }

        if (!wait)
            Complete(cmd, ControlResult.Json($"{{\"ok\":true,\"run\":{id},\"detached\":true}}"));
    }
    
    /// <summary>
    /// DELETE drops the held hover and gives the mouse back. Otherwise it parks the synthetic mouse
    /// at x,y with no buttons down, and the position is kept until deleted.
    /// </summary>
    static void SetHover(ControlCommand cmd)
    {
        if (cmd.Method == "DELETE")
        {            
            heldHover = null;
            GustUI.Resources.StaticResources.InputManager.SetSyntheticMouseState(null);
            Complete(cmd, ControlResult.Json("{\"ok\":true,\"holding\":false}"));
            return;
        }

        if (!TryReadXY(cmd, out int x, out int y))
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"hover requires x,y\"}", 400));
            return;
        }

        // The scroll wheel is the *shared* mouse — a held position keeps the real one, since the
        // synthetic mouse replaces it wholesale and a bare MouseState would read as wheel = 0.
        heldHover = new MouseState(x, y, GustUI.Resources.StaticResources.InputManager.CurrentMouseState.ScrollWheelValue,
            ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        GustUI.Resources.StaticResources.InputManager.SetSyntheticMouseState(heldHover);
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"holding\":true,\"x\":" + x + ",\"y\":" + y + "}"));
    }
    /// <summary>
    /// Any method other than POST only reads the state. POST records the announced name, falling
    /// back to the command's client, and the connected flag, which defaults to true.
    /// </summary>
    static void AnnounceClient(ControlCommand cmd)
    {
        if (cmd.Method != "POST")
        {
            Complete(cmd, ControlResult.Json(RemoteActivity.StateJson()));
            return;
        }
        RemoteActivity.Announce(ReadString(cmd, "name") ?? cmd.Client, ReadBool(cmd, "connected", true));
        Complete(cmd, ControlResult.Json(RemoteActivity.StateJson()));
    }
    
    /// <summary>
    /// The remote's claim on the real keyboard and mouse: while the claim is held the app does
    /// not accept the physical input, and the status bar says so.
    /// </summary>
    static void SetRealInput(ControlCommand cmd)
    {
        GustUI.Managers.InputManager input = GustUI.Resources.StaticResources.InputManager;
        if (cmd.Method != "POST")
        {
            Complete(cmd, ControlResult.Json(InputStateJson()));
            return;
        }
        
        // A POST without "enabled" re-enables real input, so an empty POST hands the claim back.
        bool enabled = ReadBool(cmd, "enabled", true);
        input.AcceptsRealInput = enabled;
        // A fresh claim (or release) makes any chord-made unlock a no-op again — see
        // InputManager.RealInputUnlockedByChord.
        input.RealInputUnlockedByChord = false;
        // The lock is held exactly while real input is disabled. ReleaseRealInputIfCallerWentAway
        // watches this flag.
        holdingInputLock = !enabled;
        // The input-lock banner stays pinned until the claim is handed back.
        if (enabled)
            StatusBar.Unpin();
        else
            StatusBar.Pin("Input locked by the remote control — Ctrl+Alt+U to take it back");
        
        Complete(cmd, ControlResult.Json(InputStateJson()));
    }
    /// <summary>
    /// Every method returns the cursor state. Only POST changes DrawWhileSuppressed, and "draw"
    /// defaults to true.
    /// </summary>
    static void CursorState(ControlCommand cmd)
    {
        // {"draw":false} keeps the cursor state but stops the studio drawing its own cursor
        // while the cursor is suppressed.
        if (cmd.Method == "POST")
            GustUI.Managers.CursorManager.DrawWhileSuppressed = ReadBool(cmd, "draw", true);
        Complete(cmd, ControlResult.Json(CursorStateJson()));
    }

    /// <summary>
    /// Groups the registered shortcuts that have hooks by screen. A screen is "scopeLive" when any
    /// hook is global (scope 0) or on the scope stack, and "active" when any hook matches the
    /// active scope. With no input manager, the active scope is 0 and the stack is empty.
    /// </summary>
    static string ShortcutsJson() {
        var input = GustUI.Resources.StaticResources.InputManager;
        int active = input?.ActiveHookScope ?? 0;
        var stack  = input?.HookScopes ?? (IReadOnlyList<int>)Array.Empty<int>();
        var screens = ShortcutRegistry.All()
            .Where(e => e.Hook is not null)
            .GroupBy(e => e.Screen)
            .Select(g => new Dictionary<string, object?> {
                ["screen"] = g.Key,
                ["count"]  = g.Count(),
                ["scopes"] = g.Select(e => e.Hook!.Scope).Distinct().ToList(),
                ["scopeLive"] = g.Any(e => e.Hook!.Scope == 0 || stack.Contains(e.Hook!.Scope)),
                ["active"] = g.Any(e => e.Hook!.Scope == active),
            }).ToList();
        return JsonSerializer.Serialize(new Dictionary<string, object?> {
            ["activeScope"] = active,
            ["scopeStack"]  = stack.ToList(),
            ["screens"]     = screens,
        });
    }

    /// <summary>
    /// Everything a screenshot cannot carry: which cursor was drawn last (and its count/scale),
    /// whether it is suppressed, whether the window is in front, and whether the system pointer
    /// is visible.
    /// </summary>
    static string CursorStateJson()
    {
        var game = RalriTorGame.Current;
        // Scale is written with the invariant culture so the JSON always uses '.' as the decimal
        // separator, whatever the machine locale.
        var scale = GustUI.Managers.CursorManager.Scale;
        return "{"
            + $"\"name\":{JsonSerializer.Serialize(GustUI.Managers.CursorManager.LastDrawn)}"
            + $",\"ready\":{(GustUI.Managers.CursorManager.Ready ? "true" : "false")}"
            + $",\"count\":{GustUI.Managers.CursorManager.Count}"
            + $",\"suppressed\":{(GustUI.Managers.CursorManager.Suppressed ? "true" : "false")}"
            + $",\"drawWhileSuppressed\":{(GustUI.Managers.CursorManager.DrawWhileSuppressed ? "true" : "false")}"
            + $",\"systemPointer\":{(game?.IsMouseVisible ?? false ? "true" : "false")}"
            + $",\"windowActive\":{(WindowControlBridge.IsAppActive(game?.IsActive ?? false) ? "true" : "false")}"
            + $",\"scale\":{scale.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            + "}";
    }

    /// <summary>
    /// Hands the real input back when a human at the keyboard uses the unlock chord, or when
    /// no command has arrived for InputLockIdleSeconds.
    /// </summary>
    static void ReleaseRealInputIfCallerWentAway()
    {
        // Does nothing unless the remote holds the lock, so it is cheap to call every frame.
        if (!holdingInputLock)
            return;

        var input = GustUI.Resources.StaticResources.InputManager;
        // The chord path only clears the lock bookkeeping and banner; it does not set
        // AcceptsRealInput here.
        if (input.RealInputUnlockedByChord)
        {
            input.RealInputUnlockedByChord = false;
            holdingInputLock = false;
            StatusBar.Unpin();
            StatusBar.ShowTransient("Input unlocked from the keyboard");
            return;
        }

        // Timestamp ticks divided by Frequency give seconds: with a frequency of 10,000,000, a gap
        // of 600,000,000 ticks is 60 s idle.
        double idle = (Stopwatch.GetTimestamp() - lastCommandAt) / (double)Stopwatch.Frequency;
        if (idle < InputLockIdleSeconds)
            return;

        input.AcceptsRealInput = true;
        holdingInputLock = false;
        StatusBar.Unpin();
        StatusBar.ShowTransient("Input unlocked — nothing has driven the app for a minute");
    }

    static string InputStateJson()
    {
        var input = GustUI.Resources.StaticResources.InputManager;
        double idle = (Stopwatch.GetTimestamp() - lastCommandAt) / (double)Stopwatch.Frequency;
        // The claim expires InputLockIdleSeconds after the last command; reported as
        // "autoUnlockInSeconds" so /input shows the lock AND its deadline.
        double say = holdingInputLock ? Math.Max(0, InputLockIdleSeconds - idle) : 0;
        return "{"
            + $"\"enabled\":{(input.AcceptsRealInput ? "true" : "false")}"
            + $",\"lockedByRemote\":{(holdingInputLock ? "true" : "false")}"
            + $",\"autoUnlockInSeconds\":{say.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}"
            + ",\"unlockChord\":\"Ctrl+Alt+U\""
            + "}";
    }

    // ---- /ui-layout : get/set the open panel's layout ---------------------
    //
    // Pull the layout, edit it, then push it: the push REPLACES the open panel's layout,
    // persists it, and redraws in place.
    static string BuildLayoutJson(ControlCommand cmd)
    {
        // Returns the error as a JSON body string, not as a status code, so callers of this method
        // get a normal response either way.
        ModuleUiLayout? layout = null;
        if (cmd.Body.ValueKind == JsonValueKind.Object
            && cmd.Body.TryGetProperty("target", out var target))
        {
            // An explicit target always wins — no open panel required.
            layout = ModuleUiLibrary.LayoutFor(target.GetString() ?? "");
        }
        else
        {
            // Without a target, the layout comes from the open module panel; if no panel is open,
            // the result is the error below.
            layout = RalriTorGame.Current?.OpenModulePanel?.CurrentLayout;
        }
        
        if (layout is null)
            return "{\"error\":\"no layout (open a module panel, or pass ?target=<typeId>)\"}";
        return SongSerializer.SerializeUiLayout(layout);
    }

    /// <summary>
    /// Rejects a body that is not an object, or that fails to deserialize, with 400. It then saves
    /// the layout and tries to reload the open panel.
    /// </summary>
    static void PushLayout(ControlCommand cmd)
    {
        if (cmd.Body.ValueKind != JsonValueKind.Object)
        {
            Complete(cmd, ControlResult.Json("{\"error\":\"body must be a layout object\"}", 400));
            return;
        }
        
        ModuleUiLayout layout;
        try
        {
            layout = SongSerializer.DeserializeUiLayout(cmd.Body.GetRawText());
        }
        catch (Exception ex)
        {
            Complete(cmd, ControlResult.Json("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}", 400));
            return;
        }
        // Saving comes before the redraw, so the layout is kept even when no panel is open and
        // "redrawn" comes back false.
        ModuleUiLibrary.Save(layout);
        bool redrawn = RalriTorGame.Current?.OpenModulePanel?.ReloadLayout() == true;
        Complete(cmd, ControlResult.Json("{\"ok\":true,\"elements\":" + layout.Elements.Count
            + ",\"redrawn\":" + (redrawn ? "true" : "false") + "}"));
    }

    /// <summary>
    /// Settable hook returning a string array; null until something assigns it.
    /// </summary>
    public static Func<string[]>? LogSnapshot { get; set; }
    
    /// <summary>
    /// Checks a name or text filter before dumping. "name" wins over "text", and a miss answers 404
    /// with the key and value searched for.
    /// </summary>
    static ControlResult BuildTreeResult(ControlCommand cmd)
    {
        GustUI.Elements.Element root = StaticResources.RootWindow;
        if (cmd.Body.ValueKind == JsonValueKind.Object)
        {
            string? key = cmd.Body.TryGetProperty("name", out _) ? "name"
                        : cmd.Body.TryGetProperty("text", out _) ? "text" : null;

            // A miss has to be told apart from a subtree that is empty.
            if (key is not null && (key == "name" ? FindByName(root, StringArg(cmd, key)) : FindByText(root, StringArg(cmd, key))) is null)
            {
                return ControlResult.Json(new JsonObject { ["error"] = "no element with that " + key, [key] = StringArg(cmd, key) }.ToJsonString(), 404);
            }
        }
        return ControlResult.Json(BuildTreeJson(cmd));
    }

    /// <summary>
    /// Picks the subtree root the same way as BuildTreeResult, then dumps it to "depth" levels.
    /// Depth may be a number or a numeric string.
    /// </summary>
    static string BuildTreeJson(ControlCommand cmd)
    {
        GustUI.Elements.Element root = StaticResources.RootWindow;
        if (cmd.Body.ValueKind == JsonValueKind.Object)
        {
            if (cmd.Body.TryGetProperty("name", out _))
                root = FindByName(root, StringArg(cmd, "name")) ?? root;
            else if (cmd.Body.TryGetProperty("text", out _))
                root = FindByText(root, StringArg(cmd, "text")) ?? root;
        }
        int maxDepth = int.MaxValue;
        if (cmd.Body.ValueKind == JsonValueKind.Object && cmd.Body.TryGetProperty("depth", out var d)
            && int.TryParse(d.ValueKind == JsonValueKind.String ? d.GetString() : d.ToString(), out int parsedDepth))
        {
            // A negative depth becomes 0, which dumps the root alone with its childCount and
            // truncated flag.
            maxDepth = Math.Max(0, parsedDepth);
        }

        // A null root window yields an empty object rather than failing.
        return (root is not null ? DumpElement(root, maxDepth, 0) : new JsonObject()).ToJsonString();
    }

    /// <summary>
    /// One element of /tree: its type, name, position, size, traits and text, then its children
    /// down to maxDepth. A tooltip reports the bounds it was last drawn at.
    /// </summary>
    static JsonObject DumpElement(GustUI.Elements.Element element, int maxDepth, int depth)
    {
        // Position and size come first; a tooltip overwrites them below with the bounds it was
        // drawn at.
        Vector2 pos = element.GetActualXnaPosition();
        TVVector size = element.GetSize();
        var node = new JsonObject
        {
            ["type"] = element.GetType().Name,
            ["name"] = element.ElementName,
            ["x"] = pos.X,
            ["y"] = pos.Y,
            ["w"] = size.X,
            ["h"] = size.Y,
        };
        var traits = new JsonArray();
        foreach (var t in element.AllTraits.Keys) traits.Add(t.Name);
        node["traits"] = traits;
        if (element.HasTrait<TextTrait>())
        {
            string? text = element.ElementTrait<TextTrait>().Value()?.Text;
            if (!string.IsNullOrEmpty(text)) node["text"] = text;
        }
        // "visible" appears only when false, to keep the dump short.
        if (!element.Visible) node["visible"] = false;
        if (element is TooltipElement tt)
        {
            Rectangle b = tt.DrawnBounds;
            node["x"] = b.X;
            node["y"] = b.Y;
            node["w"] = b.Width;
            node["h"] = b.Height;
            if (!string.IsNullOrEmpty(tt.Text)) node["text"] = tt.Text;
            // For a tooltip, IsShowing decides visibility: a showing tooltip loses the key even if
            // its Visible flag said false.
            if (!tt.IsShowing) node["visible"] = false;
            else node.Remove("visible");
        }
        if (element is ModalWindowElement modal)
        {
            // The pin enum name is lowercased; for a value named Center the JSON would read
            // "center".
            node["pin"] = modal.Pin.ToString().ToLowerInvariant();
            if (modal.IsModalQuestion) node["waiting"] = true; // an unanswered question
        }
        var children = element.Children;
        if (children is not null && children.Items.Count > 0)
        {
            // At the depth limit, children are counted, not dumped. With maxDepth 1, the root
            // lists its children, and each child that has children shows only childCount and
            // truncated.
            if (depth >= maxDepth)
            {
                node["childCount"] = children.Items.Count;
                node["truncated"] = true;
            }
            else
            {
                var arr = new JsonArray();
                foreach (var child in children.Items)
                    arr.Add(DumpElement(child, maxDepth, depth + 1));
                node["children"] = arr;
            }
        }
        return node;
    }
}
