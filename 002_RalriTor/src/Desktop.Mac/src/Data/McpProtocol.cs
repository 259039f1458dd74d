using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace RalriTor.Data
{
    /// <summary>
    /// MCP (Model Context Protocol) surface for the localhost control server,
    /// so an agent can list this app's automation tools and call them instead
    /// of being handed recipes for raw HTTP endpoints.
    ///
    /// This class is pure parse/format only: no sockets, no shared state, no
    /// dependence on the game loop. Executing a routed request is left to
    /// the caller, same as every other endpoint.
    /// </summary>
    public static class McpProtocol
    {
        /// <summary>
        /// The Model Context Protocol specification version this server
        /// implements, echoed back in the initialize result.
        /// </summary>
        public const string ProtocolVersion = "2025-06-18";

        /// <summary>Server identity reported by the initialize handshake.</summary>
        public const string ServerName = "ralritor";

        /// <summary>
        /// The hand-written tool definitions. Order here is the order
        /// tools/list reports them, before the catalog-generated run_action.
        /// </summary>
        private const string StaticToolsJson = """
[
  {
    "name": "get_tree",
    "description": "Dump the running app's GustUI element tree: type, name, position/size (element-space, DPI-divided — NOT raw screenshot pixels), traits, and visible text where present. Use this to find what is on screen and where, before clicking. A fully-loaded song can produce a multi-million-character dump that blows a token budget — pass name or text to scope to a subtree, and/or depth to stop descending early.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "name": { "type": "string", "description": "Scope to the subtree rooted at the first element with this ElementName." },
        "text": { "type": "string", "description": "Scope to the subtree rooted at the first element whose visible text contains this (case-insensitive)." },
        "depth": { "type": "integer", "description": "Stop descending past this many levels; a truncated branch reports childCount instead of children." }
      }
    }
  },
  {
    "name": "get_stats",
    "description": "Live performance and playback state: frame profiler report, playback status and position, per-channel CPU cost, per-tag telemetry, and windowActive. IMPORTANT: check windowActive before trusting any fps reading — input here is injected into GustUI, not the OS, so this can drive an unfocused window, and KNI sleeps ~20ms per tick when unfocused, capping fps for reasons unrelated to rendering cost. If windowActive is false, call set_window_state with action focus and re-measure.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "get_log",
    "description": "The last 1000 Console.WriteLine lines captured since the control server started — the standing way to debug this app: add a Console.WriteLine, rebuild once, and read it back here instead of grepping a redirected stdout file.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "get_cursor",
    "description": "Which mouse pointer the app is drawing right now, by name, plus whether the cursor atlas loaded and how many cursors it holds. This is how you check a pointer change: assert on the name rather than looking at a screenshot, because it works whether or not the window has focus. The app draws its own pointer (it is not the OS cursor), so a name like TrimLeft or ResizeHorizontal is the app telling you what a drag at the current position would do.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "get_shortcuts",
    "description": "Every screen with keyboard shortcuts registered right now, whatever scope they are in: how many, which hook scope, whether that scope is still on the stack and whether it is the active one. F1 only shows the active screen; this is how you tell that a view which should have closed never tore down (its screen is still listed after its window or tab has gone).",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "set_cursor_drawing",
    "description": "Make the drawn pointer appear in screenshots of an UNFOCUSED window (draw: true). The app normally hides its pointer when it loses focus, which means a tool driving it over this API never sees one in a capture. Turn this on before taking a screenshot meant to show the cursor; get_cursor is the better check when you only need to know which pointer is showing.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "draw": { "type": "boolean", "description": "Draw the pointer even while the window is unfocused. Defaults to true." }
      }
    }
  },
  {
    "name": "get_usage_stats",
    "description": "The anonymous usage-statistics client (docs/usage-telemetry.md, not the CPU telemetry): whether it is collecting and why not if it is not (debug build, --control-port, SELBEVEX_TELEMETRY=0, or the Preferences > Privacy toggle), the endpoint, the install/session ids, the unsent queue with every event and its props, pending counters, and the last send's result.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "flush_usage_stats",
    "description": "Closes the current usage-statistics window (heartbeat, perf, counters) and sends the queue now instead of at the next scheduled send; returns the same state as get_usage_stats. The send runs in the background, so read get_usage_stats again a moment later for lastResult.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "reset_telemetry",
    "description": "Clear accumulated per-tag CPU stats so the next get_stats reflects only what happens after this call — use it around a specific action to isolate its cost.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "screenshot",
    "description": "Capture the current frame as a PNG. No arguments gives the whole window; x/y/w/h gives that rectangle; name or text crops to that element's bounds. CROP COORDINATES ARE ELEMENT-SPACE — the same ones get_tree reports and click takes, not raw screenshot pixels — so a rectangle found in the tree can be cropped to without converting for DPI scale.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "x": { "type": "integer" },
        "y": { "type": "integer" },
        "w": { "type": "integer" },
        "h": { "type": "integer" },
        "name": { "type": "string", "description": "Crop to this element's bounds instead of a rectangle." },
        "text": { "type": "string", "description": "Crop to the bounds of the element with this visible text." },
        "pad": { "type": "integer", "description": "Grow the crop by this many element-space pixels on every side, clamped to the window." }
      }
    }
  },
  {
    "name": "get_settings",
    "description": "Every app-level preference the settings API knows about: name, type, current value, and the valid choices for string-enum settings. Covers everything the Preferences modal has a row for.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "set_setting",
    "description": "Set one preference by name, applying the same side effects the Preferences modal's Apply does (theme repaint, waveform rebake, control-API restart). Note that setting controlApiEnabled=false or changing controlApiPort tears down the very listener this call arrived on, so its own response may not come back.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "name": { "type": "string", "description": "Setting name — see get_settings." },
        "value": { "description": "New value; the type must match the setting. dpiScale also accepts \"auto\"." }
      },
      "required": ["name", "value"]
    }
  },
  {
    "name": "get_window_state",
    "description": "The app's OS window bounds (desktop pixels) and whether it is maximized or minimized.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "set_window_state",
    "description": "Maximize, minimize, restore, focus, move or resize the app's own OS window — for reproducing window-state-dependent bugs without asking a human. move needs x/y, resize needs width/height, moveresize needs all four. focus is the only action that takes OS focus: call it before any fps measurement, since input here bypasses real focus and an unfocused window is throttled.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "action": { "type": "string", "enum": ["maximize", "minimize", "restore", "focus", "move", "resize", "moveresize"] },
        "x": { "type": "integer" },
        "y": { "type": "integer" },
        "width": { "type": "integer" },
        "height": { "type": "integer" }
      },
      "required": ["action"]
    }
  },
  {
    "name": "click",
    "description": "Synthetic left-click, atomic press then release. Give x and y (element-space), or name (matched against the tree's ElementName), or text (case-insensitive substring of visible text — useful for a menu item with no stable name). Add right:true for a right-click. Coordinates are NOT raw screenshot pixels on a scaled display.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "x": { "type": "integer", "description": "Element-space X (DPI-divided, as get_tree reports)." },
        "y": { "type": "integer", "description": "Element-space Y." },
        "name": { "type": "string", "description": "Resolve against ElementName; first depth-first match." },
        "text": { "type": "string", "description": "Resolve against visible text; first depth-first match." },
        "right": { "type": "boolean", "description": "Right-click instead of left." }
      }
    }
  },
  {
    "name": "move",
    "description": "Synthetic hover — moves the pointer without changing button state.",
    "inputSchema": {
      "type": "object",
      "properties": { "x": { "type": "integer" }, "y": { "type": "integer" } },
      "required": ["x", "y"]
    }
  },
  {
    "name": "type_text",
    "description": "Types text via synthetic key frames into whatever field is focused (click it first). Covers the US-layout printable range plus Enter and backspace; anything needing an IME is dropped, exactly as typing it for real would be.",
    "inputSchema": {
      "type": "object",
      "properties": { "text": { "type": "string" } },
      "required": ["text"]
    }
  },
  {
    "name": "press_keys",
    "description": "Presses named XNA keys in order, one press/release pair each — the escape hatch for what a character cannot express (arrows, Escape, Tab, F-keys), which whole screens bind their only controls to. An entry may carry ctrl+, shift+ or alt+ prefixes (\"ctrl+v\"), held on the SAME frame (rctrl+, rshift+, ralt+ hold the right-hand key); a modifier sent as its own entry would already be released by the time the next key landed.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "keys": { "type": "array", "items": { "type": "string" }, "description": "e.g. [\"Left\", \"Escape\"] or [\"ctrl+v\"]" }
      },
      "required": ["keys"]
    }
  },
  {
    "name": "scroll",
    "description": "Synthesizes a mouse-wheel scroll at x/y (or name/text) — needed for views that bind zoom or pan to the wheel rather than to clicks. delta defaults to 120, one notch; positive matches a real wheel-up.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "x": { "type": "integer" }, "y": { "type": "integer" },
        "name": { "type": "string" }, "text": { "type": "string" },
        "delta": { "type": "integer", "description": "Defaults to 120. Negative scrolls down." }
      }
    }
  },
  {
    "name": "drag_start",
    "description": "Presses a mouse button at x/y (or name/text) and leaves it held — pair with drag_move and drag_end to script a real drag (drag-to-dock, tab reorder, resize handles), which a single click cannot drive since GustUI's drag continuation polls a HELD button rather than a press/release edge. middle:true holds the middle button (the sequencer's timeline pan); right:true holds the right button (its time-selection marquee).",
    "inputSchema": {
      "type": "object",
      "properties": {
        "x": { "type": "integer" }, "y": { "type": "integer" },
        "name": { "type": "string" }, "text": { "type": "string" },
        "middle": { "type": "boolean" }, "right": { "type": "boolean" }
      }
    }
  },
  {
    "name": "drag_move",
    "description": "Interpolates the held pointer to x/y (or name/text) over seconds of real elapsed time (default 0.3), or at speed px/s which wins over seconds. The call blocks for about that long. Call it repeatedly to drag through waypoints. Works without a prior drag_start too, as a glide.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "x": { "type": "integer" }, "y": { "type": "integer" },
        "name": { "type": "string" }, "text": { "type": "string" },
        "seconds": { "type": "number" }, "speed": { "type": "number", "description": "Pixels per second; wins over seconds." }
      }
    }
  },
  {
    "name": "drag_end",
    "description": "Releases the mouse button at its current position, ending a drag_start/drag_move sequence. Always call it — a forgotten one auto-releases after 30s as a safety valve, but do not rely on that.",
    "inputSchema": { "type": "object", "properties": {} }
  },
  {
    "name": "transport",
    "description": "Drive playback directly: play, stop, toggle, seek (needs bar), or loop (needs mode off|song|selection, and optionally start/end to set the loop range, in bars counted from 0, half-open). Reading back where the playhead actually is belongs to get_stats.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "action": { "type": "string", "enum": ["play", "stop", "toggle", "seek", "loop"] },
        "bar": { "type": "number", "description": "Required for seek." },
        "mode": { "type": "string", "enum": ["off", "song", "selection"], "description": "Required for loop, unless setting only the range." },
        "start": { "type": "integer", "description": "Loop range start bar, counted from 0. Needs end too." },
        "end": { "type": "integer", "description": "Loop range end bar, exclusive (half-open). Needs start too." }
      },
      "required": ["action"]
    }
  },
  {
    "name": "capture",
    "description": "Drive audio input (microphone/line in): start opens the default capture device and begins queueing, drain takes everything queued and reports how many samples arrived with their peak and rms, stop closes the device. drain is cumulative since the last start, so start, wait, drain measures exactly that interval. There is no UI for this yet — it is how a capture backend is checked at all. get_capture reads the same state without changing it.",
    "inputSchema": {
      "type": "object",
      "properties": {
        "action": { "type": "string", "enum": ["start", "stop", "drain"] }
      },
      "required": ["action"]
    }
  },
  {
    "name": "get_capture",
    "description": "Reads the audio-input state: whether a device is open, its sample rate, how much has been drained since the last start with peak/rms, and the backend's own status line.",
    "inputSchema": { "type": "object", "properties": {} }
  }
]
""";

        /// <summary>
        /// MCP tool name → the HTTP endpoint it fronts, as a (method, path)
        /// pair. Kept separate from the catalog JSON above, so a tool's
        /// description can be written for an agent rather than read like
        /// an endpoint, and so tools/call can tell which tool names exist
        /// without running any of them.
        /// </summary>
        private static readonly Dictionary<string, (string Method, string Path)> Routes =
            new Dictionary<string, (string Method, string Path)>
            {
                { "get_tree", ("GET", "tree") },
                { "get_stats", ("GET", "stats") },
                { "get_log", ("GET", "log") },
                { "get_cursor", ("GET", "cursor") },
                { "get_shortcuts", ("GET", "shortcuts") },
                { "set_cursor_drawing", ("POST", "cursor") },
                { "get_settings", ("GET", "settings") },
                { "set_setting", ("POST", "settings") },
                { "get_window_state", ("GET", "window") },
                { "set_window_state", ("POST", "window") },
                { "reset_telemetry", ("POST", "telemetry-reset") },
                { "get_usage_stats", ("GET", "usage-stats") },
                { "flush_usage_stats", ("POST", "usage-stats") },
                { "screenshot", ("GET", "screenshot") },
                { "click", ("POST", "click") },
                { "move", ("POST", "move") },
                { "type_text", ("POST", "key") },
                { "press_keys", ("POST", "key") },
                { "scroll", ("POST", "scroll") },
                { "drag_start", ("POST", "mousedown") },
                { "drag_move", ("POST", "mousemove") },
                { "drag_end", ("POST", "mouseup") },
                { "run_action", ("POST", "action") },
                { "transport", ("POST", "transport") },
                { "capture", ("POST", "capture") },
                { "get_capture", ("GET", "capture") },
            };

        /// <summary>
        /// The hand-maintained block above plus one generated run_action
        /// entry, spliced in before the closing bracket. Built once, not
        /// per call.
        /// </summary>
        public static readonly string ToolCatalogJson = StaticToolsJson.TrimEnd().TrimEnd(']').TrimEnd()
            + ",\n  " + ControlActionCatalog.RunActionToolJson()
            + "\n]";

        /// <summary>
        /// What the caller should do with one parsed JSON-RPC request,
        /// without this class knowing anything about sockets or the game
        /// loop: Immediate means Json is a complete response already;
        /// Command means the tool routed to an existing HTTP endpoint, so
        /// the caller runs that endpoint against Path/Method with the
        /// unchanged Body.
        /// </summary>
        public readonly struct Plan
        {
            /// <summary>
            /// Every optional part defaults to "", so Immediate and None plans never carry null
            /// strings for the fields they leave unused.
            /// </summary>
            public Plan(PlanKind kind, string json, string id = "", string path = "",
                string method = "", string body = "", string tool = "")
            {
                Kind = kind;
                Json = json;
                Id = id;
                Path = path;
                Method = method;
                Body = body;
                Tool = tool;
            }

            /// <summary>What the caller should do next — immediate response, routed call, or nothing at all.</summary>
            public PlanKind Kind { get; }

            /// <summary>A complete JSON-RPC response (Immediate only).</summary>
            public string Json { get; }

            /// <summary>The request's id, verbatim, for any response synthesized after routing.</summary>
            public string Id { get; }

            /// <summary>HTTP path to route to (Command only).</summary>
            public string Path { get; }

            /// <summary>HTTP method to route with (Command only).</summary>
            public string Method { get; }

            /// <summary>
            /// The tool call's serialized arguments object, verbatim as the
            /// request sent it (Command only) — forwarded unchanged as the
            /// HTTP body, so MCP adds no parameter translation.
            /// </summary>
            public string Body { get; }

            /// <summary>The called tool's name (Command only).</summary>
            public string Tool { get; }
        }

        /// <summary>The three things a caller can do with a Plan.</summary>
        public enum PlanKind
        {
            /// <summary>Json is the complete JSON-RPC response already.</summary>
            Immediate,

            /// <summary>Route (Method, Path) and Body through the existing endpoint.</summary>
            Command,

            /// <summary>A notification (no id) — no response is owed back at all.</summary>
            None,
        }

        /// <summary>
        /// Parses one JSON-RPC request body and decides what to do with it,
        /// without executing anything. initialize/tools/list/ping resolve
        /// to a complete Immediate response here.
        /// </summary>
        public static Plan PlanFor(string requestJson)
        {
            JsonElement root;
            try
            {
                // Clone detaches the root from the document, so it stays usable after the using
                // block returns the document's pooled buffers. Without it, every later
                // TryGetProperty would read from a disposed document.
                using (JsonDocument doc = JsonDocument.Parse(requestJson))
                    root = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                // The id cannot be recovered from unparseable input, so the error carries a null
                // id. -32700 is JSON-RPC's Parse error code.
                return new Plan(PlanKind.Immediate, Error("null", -32700, "Parse error: " + ex.Message));
            }

            // JSON-RPC batches (a top-level array) and scalars are rejected here. Only one request
            // object is handled per body. -32600 is JSON-RPC's Invalid Request code.
            if (root.ValueKind != JsonValueKind.Object)
                return new Plan(PlanKind.Immediate, Error("null", -32600, "Expected a single JSON-RPC request object"));

            // The id is kept as raw JSON text, not as a value, so a string id keeps its quotes and
            // a numeric id stays a number when it is echoed back. A missing id gives "", which
            // marks a notification. An explicit "id": null gives the four characters null, so it
            // is answered like any other request.
            string id = root.TryGetProperty("id", out JsonElement idEl) ? idEl.GetRawText() : "";
            // A JSON null method becomes "", which falls through to the unknown-method error
            // below.
            string method = root.TryGetProperty("method", out JsonElement methodEl) ? (methodEl.GetString() ?? "") : "";

            // A notification (no id): protocol-valid to receive, but not
            // answerable as a JSON-RPC 2.0 response object at all.
            if (id.Length == 0)
                return new Plan(PlanKind.None, "");

            // Method dispatch happens only after the notification check above. A tools/call sent
            // without an id is therefore dropped, and its tool never runs.
            switch (method)
            {
                case "initialize":
                    // listChanged is false because the catalog is a static field built once at
                    // type initialization. The tool list cannot change while the process runs.
                    return new Plan(PlanKind.Immediate, Result(id,
                        $"{{\"protocolVersion\":\"{ProtocolVersion}\",\"capabilities\":{{\"tools\":{{\"listChanged\":false}}}},\"serverInfo\":{{\"name\":\"{ServerName}\",\"version\":\"{Version()}\"}}}}"));
                case "ping":
                    // ping carries no data. An empty object is the whole result.
                    return new Plan(PlanKind.Immediate, Result(id, "{}"));
                case "tools/list":
                    // The same prebuilt catalog string is reused for every tools/list, with no
                    // re-serialization.
                    return new Plan(PlanKind.Immediate, Result(id, "{\"tools\":" + ToolCatalogJson + "}"));
                case "tools/call":
                    return PlanToolCall(root, id);
                default:
                    // -32601 is JSON-RPC's Method not found code. The method name goes through
                    // JsonEncode inside Error, so quotes or control characters in it cannot break
                    // the response.
                    return new Plan(PlanKind.Immediate, Error(id, -32601, $"Unknown method: {method}"));
            }
        }

        private static Plan PlanToolCall(JsonElement root, string id)
        {
            // params.name is the only argument required for tools/call. Missing arguments are
            // handled below by defaulting to an empty object.
            if (!root.TryGetProperty("params", out JsonElement paramsEl)
                || !paramsEl.TryGetProperty("name", out JsonElement nameEl))
                return new Plan(PlanKind.Immediate, Error(id, -32602, "tools/call needs params.name"));

            // A JSON null name becomes "", which then fails the route lookup as an unknown tool.
            string name = nameEl.GetString() ?? "";
            // An empty or unknown name misses the routing table and is reported as invalid params
            // (-32602), not as an unknown method. The method itself, tools/call, was valid.
            if (!Routes.TryGetValue(name, out (string Method, string Path) route))
                return new Plan(PlanKind.Immediate, Error(id, -32602, $"Unknown tool: {name}"));

            // Arguments are forwarded as-is rather than translated into
            // any separate shape. Defaulting to "{}" when omitted (a tool
            // with no required arguments) keeps the endpoint's body parse
            // from ever receiving an empty string.
            string body = paramsEl.TryGetProperty("arguments", out JsonElement argsEl)
                && argsEl.ValueKind == JsonValueKind.Object
                    ? argsEl.GetRawText() : "{}";

            // Tool is carried alongside the route because several tools share one endpoint:
            // type_text and press_keys both POST key, and capture and get_capture both use the
            // capture path. Only the name and the body tell them apart. Json is left empty because
            // no response exists until the caller has run the endpoint.
            return new Plan(PlanKind.Command, "", id: id, path: route.Path, method: route.Method, body: body, tool: name);
        }

        /// <summary>
        /// Wraps one already-routed HTTP command's result into the MCP
        /// "content" result shape. An image content type becomes an image
        /// item, anything else a text item. A failed call sets isError
        /// rather than wrapping its HTTP error body as though it were a
        /// successful result.
        /// </summary>
        public static string WrapToolResult(string id, int statusCode, string contentType, byte[] bytes)
        {
            // A null content type is treated as not an image, so such a body ends up as a text
            // item.
            bool isImage = contentType != null
                && contentType.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase);
            // Anything outside 2xx counts as a failure. A 204 succeeds, while a 302 or a 404 sets
            // isError.
            bool isError = statusCode < 200 || statusCode >= 300;

            string contentJson;
            // An error response is never wrapped as an image, even when its content type says
            // image. It falls through to the text branch, so the failure body stays readable and
            // isError is set.
            if (isImage && !isError)
            {
                // Only the bare MIME type is kept, without its parameters. For example,
                // "image/png; q=1" becomes "image/png".
                string mime = contentType.Split(';')[0].Trim();
                // A null body encodes as an empty base64 string rather than throwing.
                string base64 = System.Convert.ToBase64String(bytes ?? System.Array.Empty<byte>());
                contentJson = $"[{{\"type\":\"image\",\"data\":\"{base64}\",\"mimeType\":\"{mime}\"}}]";
            }
            else
            {
                // An empty body still produces a non-empty text item. For example, a 204 becomes
                // "ok" and a bodyless 500 becomes "HTTP 500", so the agent always gets something
                // it can read.
                string text = bytes == null || bytes.Length == 0
                    ? (isError ? $"HTTP {statusCode}" : "ok")
                    : System.Text.Encoding.UTF8.GetString(bytes);
                // JsonEncode returns a complete quoted JSON string, which is why no quotes
                // surround it here.
                contentJson = $"[{{\"type\":\"text\",\"text\":{JsonEncode(text)}}}]";
            }

            // isError is added only on failure. Success results omit the field entirely.
            return Result(id, "{\"content\":" + contentJson + (isError ? ",\"isError\":true" : "") + "}");
        }

        /// <summary>
        /// A transport-level failure converted into an isError tool result
        /// rather than a JSON-RPC-level error: MCP's own contract for "the
        /// tool ran but failed" is this shape.
        /// </summary>
        public static string ToolFailure(string id, string message)
        {
            // The message is JSON-escaped, so exception text with quotes or newlines still yields
            // valid JSON.
            return Result(id,
                "{\"content\":[{\"type\":\"text\",\"text\":" + JsonEncode(message) + "}],\"isError\":true}");
        }

        /// <summary>
        /// JSON-RPC 2.0 error response. Only for problems with the
        /// protocol exchange itself (unknown method, malformed params) —
        /// never used to wrap an already-routed command's own result
        /// (see WrapToolResult), which uses the Result shape instead.
        /// </summary>
        public static string Error(string id, int code, string message)
        {
            // The id is spliced in as raw JSON, exactly as PlanFor captured it. An empty id
            // becomes a JSON null. The parse-error path passes the literal "null", which also
            // lands as a JSON null.
            return $"{{\"jsonrpc\":\"2.0\",\"id\":{(id.Length == 0 ? "null" : id)}," +
                   $"\"error\":{{\"code\":{code},\"message\":{JsonEncode(message)}}}}}";
        }

        private static string Result(string id, string resultJson)
        {
            // The caller is responsible for resultJson already being well-formed JSON. It is
            // inserted verbatim.
            return $"{{\"jsonrpc\":\"2.0\",\"id\":{(id.Length == 0 ? "null" : id)},\"result\":{resultJson}}}";
        }

        private static string JsonEncode(string value)
        {
            return System.Text.Json.JsonSerializer.Serialize(value);
        }

        private static string Version()
        {
            // The fallback covers both a null display string and any exception while reading it.
            // The initialize handshake therefore always reports some version.
            try { return AppVersion.Display ?? "0.0.0"; }
            catch (System.Exception) { return "0.0.0"; }
        }
    }
}
