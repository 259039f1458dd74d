/*
 * Runs a user's Lua script through MoonSharp on a background thread and turns each API call the
 * script makes into a ControlCommand. Those commands are placed on a shared queue that another
 * thread drains through TryDequeue and completes. The script thread blocks until each command is
 * answered, then converts the reply back into Lua values. All runs share the `gate` lock, the
 * `current` run and its output list. Start launches a run and Stop flags it. StatusJson reports
 * progress, and when the run ends the optional waiter receives FinishedJson.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using MoonSharp.Interpreter;

namespace RalriTor.Data
{
    /// <summary>Runs one Lua script at a time on its own thread while the editor keeps drawing.
    /// The script drives the SAME handler the HTTP bridge uses, through the shared pending
    /// queue, so running a script on the main thread directly would deadlock the moment it
    /// makes its first call.</summary>
    public static class LuaScriptHost
    {
        /// <summary>
        /// Commands from the script thread wait here until a consumer takes them through TryDequeue
        /// and completes their Completion; nothing in this class removes them itself.
        /// </summary>
        private static readonly ConcurrentQueue<ControlCommand> pending = new ConcurrentQueue<ControlCommand>();
        /// <summary>
        /// Guards replacing `current`, appending to a run's Output and serializing a run, so
        /// StatusJson never reads the output list while it is being changed.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// The latest run, kept after it finishes so StatusJson can still report its result; only
        /// Start replaces it, and only once it is Done.
        /// </summary>
        private static Run current;
        /// <summary>
        /// Incremented under `gate`, so runs are numbered 1, 2, 3 in start order.
        /// </summary>
        private static int nextRunId = 1;

        public static bool Supported => true;

        public static bool IsRunning
        {
            get { lock (gate) return current != null && !current.Done; }
        }

        internal static bool TryDequeue(out ControlCommand command)
        {
            return pending.TryDequeue(out command);
        }

        /// <summary>Starts a script. Returns the run id, or null when another one is still going.</summary>
        public static string Start(string source, string name, ControlCommand waiter)
        {
            // The check and the replacement happen under one lock, so two concurrent Start calls
            // cannot both launch a script.
            lock (gate)
            {
                if (current != null && !current.Done)
                    return null;
                current = new Run
                {
                    Id = nextRunId++,
                    Name = string.IsNullOrWhiteSpace(name) ? "script" : name.Trim(),
                    StartedAt = DateTime.Now,
                    Waiter = waiter,
                };
            }
            Run run = current;
            // A background thread does not keep the process alive on exit; the id goes back as an
            // invariant-culture string such as "3".
            new Thread(() => Run_(run, source)) { IsBackground = true, Name = "selbevex-lua" }.Start();
            return run.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Asks the script to stop at its next call.</summary>
        public static bool Stop()
        {
            lock (gate)
            {
                if (current == null || current.Done)
                    return false;
                // Only sets the flag; the script notices it in ThrowIfStopping, which runs only
                // inside API calls, sleep and wait, so a pure Lua loop that never calls the API
                // keeps running.
                current.StopRequested = true;
                return true;
            }
        }

        private static void Run_(Run run, string source)
        {
            // The soft sandbox omits io, os.execute and the load functions: a script can reach
            // the bridge, never the disk or the shell.
            var script = new Script(CoreModules.Preset_SoftSandbox);
            // Every API entry point closes over this `run`, so stop checks and output always
            // belong to the run that owns the script.
            script.Globals["selbevex"] = BuildApi(script, run);
            // Lua `print` output goes into the run's Output list instead of the console.
            script.Options.DebugPrint = s => Say(run, s);
            try
            {
                // The chunk's return value becomes the run's Result as printed text; a chunk that
                // returns nothing or nil leaves Result null.
                DynValue value = script.DoString(source, null, run.Name);
                run.Result = value == null || value.IsNil() ? null : value.ToPrintString();
            }
            catch (ScriptRuntimeException error)
            {
                // DecoratedMessage carries the script location when MoonSharp supplies one; the
                // plain message is the fallback.
                run.Error = error.DecoratedMessage ?? error.Message;
            }
            catch (SyntaxErrorException error)
            {
                run.Error = error.DecoratedMessage ?? error.Message;
            }
            catch (Exception error)
            {
                run.Error = error.Message;
            }
            finally
            {
                // Runs for every outcome, including the "stopped" exception, so the run always
                // ends. Waiter is cleared before it is completed so it is answered once, with
                // status 200 even on error; the JSON's `ok` field tells the cases apart.
                run.Done = true;
                ControlCommand waiter = run.Waiter;
                run.Waiter = null;
                if (waiter != null)
                    waiter.Completion.TrySetResult(ControlResult.Json(FinishedJson(run), 200));
            }
        }

        private static Table BuildApi(Script script, Run run)
        {
            var api = new Table(script);
            // `call` and `get` accept any path, while the named helpers below fix the path to
            // their own name.
            api["call"] = (Func<string, DynValue, DynValue>)((path, args) => Call(script, run, path, args, "POST"));
            api["get"] = (Func<string, DynValue, DynValue>)((path, args) => Call(script, run, path, args, "GET"));

            // Each name becomes a POST helper whose endpoint path is the name itself, so
            // `selbevex.click(t)` posts `t` to "click".
            foreach (string path in new[] { "click", "move", "key", "mousedown", "mousemove", "mouseup", "scroll", "action", "window", "settings", "layout", "input" })
            {
                string p = path;
                api[p] = (Func<DynValue, DynValue>)(args => Call(script, run, p, args, "POST"));
            }

            // These read-only endpoints are sent as GET.
            foreach (string path in new[] { "tree", "stats", "log", "cursor", "shortcuts" })
            {
                string p = path;
                api[p] = (Func<DynValue, DynValue>)(args => Call(script, run, p, args, "GET"));
            }

            api["hover"] = (Func<DynValue, DynValue>)(args => Call(script, run, "hover", args, "POST"));
            // Sends DELETE to "hover"; the nil body is written as an empty JSON object.
            api["unhover"] = (Func<DynValue>)(() => Call(script, run, "hover", DynValue.Nil, "DELETE"));

            // Locking input posts `{enabled=false}` to "input", and unlocking posts
            // `{enabled=true}`.
            api["lockInput"] = (Action)(() => Call(script, run, "input", Flag(script, false), "POST"));
            api["unlockInput"] = (Action)(() => Call(script, run, "input", Flag(script, true), "POST"));

            // A non-number argument sleeps 0 seconds, which still checks for a stop request.
            api["sleep"] = (Action<DynValue>)(seconds => Sleep(run, Num(seconds, 0)));
            // wait tests a predicate with a default timeout of 10 s, polling every 0.05 s.
            api["wait"] = (Func<DynValue, DynValue, DynValue, DynValue>)((pred, timeout, poll) => WaitUntil(script, run, pred, Num(timeout, 10), Num(poll, 0.05)));
            api["report"] = (Action<string>)(text => Say(run, text));
            // The exception ends the whole run with this text as its Error; nil text becomes
            // "script failed".
            api["fail"] = (Action<string>)(text => throw new ScriptRuntimeException(text ?? "script failed"));
            api["stopping"] = (Func<bool>)(() => run.StopRequested);
            return api;
        }

        private static DynValue Call(Script script, Run run, string path, DynValue args, string method)
        {
            // Checked before enqueueing so a stopped script sends nothing more, and again after
            // the reply so a stop requested while waiting wins over the result.
            ThrowIfStopping(run);
            var command = new ControlCommand
            {
                Path = path?.TrimStart('/') ?? string.Empty,
                Method = method,
                Body = ToJsonElement(args),
                Client = "script",
            };
            pending.Enqueue(command);
            // Blocks the script thread with no timeout until the command's consumer sets a result.
            ControlResult result = command.Completion.Task.GetAwaiter().GetResult();
            ThrowIfStopping(run);
            // Any status of 400 or above becomes a Lua error with the reply body, such as "click
            // failed (404): …", which ends the script unless Lua catches it with pcall.
            if (result.StatusCode >= 400)
                throw new ScriptRuntimeException(path + " failed (" + result.StatusCode + "): " + Text(result));
            return ToLua(script, result);
        }

        private static DynValue WaitUntil(Script script, Run run, DynValue predicate, double timeout, double poll)
        {
            // The predicate runs on the script thread. Its truthy value is what wait returns, so
            // `wait(function() return find() end)` hands the found value back to Lua.
            if (predicate == null || predicate.Type != DataType.Function)
                throw new ScriptRuntimeException("wait needs a function to test");
            // Num already supplies defaults for non-numbers; these lines also replace zero or
            // negative values.
            if (timeout <= 0) timeout = 10;
            if (poll <= 0) poll = 0.05;
            var deadline = DateTime.UtcNow.AddSeconds(timeout);
            while (true)
            {
                ThrowIfStopping(run);
                DynValue test = script.Call(predicate);
                if (test != null && test.CastToBool())
                    return test;
                // The deadline is tested after the predicate, so the predicate always runs at
                // least once. With timeout 1 and poll 0.25, it runs about five times before
                // failing.
                if (DateTime.UtcNow >= deadline)
                    throw new ScriptRuntimeException("waited " + timeout.ToString("F1", CultureInfo.InvariantCulture) + "s and the condition never became true");
                Sleep(run, poll);
            }
        }

        private static DynValue Flag(Script script, bool enabled)
        {
            return DynValue.NewTable(new Table(script) { ["enabled"] = enabled });
        }

        private static double Num(DynValue value, double fallback)
        {
            // Only a real Lua number counts; a numeric string such as "2" falls back to the
            // default.
            return value != null && value.Type == DataType.Number ? value.Number : fallback;
        }

        private static void Sleep(Run run, double seconds)
        {
            // Negative durations clamp to zero. Sleeping in 20 ms slices means a stop lands within
            // about 20 ms, and the final check makes a zero-length sleep honor a stop too.
            DateTime until = DateTime.UtcNow.AddSeconds(Math.Max(0.0, seconds));
            while (DateTime.UtcNow < until)
            {
                ThrowIfStopping(run);
                Thread.Sleep(20);
            }
            ThrowIfStopping(run);
        }

        private static void ThrowIfStopping(Run run)
        {
            if (run.StopRequested)
                throw new ScriptRuntimeException("stopped");
        }

        private static void Say(Run run, string text)
        {
            // Locked because StatusJson may read this list from another thread at the same time.
            lock (gate) run.Output.Add(text ?? string.Empty);
        }

        // ------------------------------------------------------------------ conversion

        private static JsonElement ToJsonElement(DynValue args)
        {
            // Disposing the writer flushes it before ToArray reads the bytes; Clone keeps the
            // element usable after its JsonDocument is disposed.
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                    WriteValue(writer, args, null);
                using (JsonDocument document = JsonDocument.Parse(stream.ToArray()))
                    return document.RootElement.Clone();
            }
        }

        private static void WriteValue(Utf8JsonWriter writer, DynValue value, string name)
        {
            // A nil argument becomes `{}` at the top level so the body is always valid JSON; a nil
            // value in a table becomes a JSON null.
            if (value == null || value.IsNil())
            {
                if (name == null) { writer.WriteStartObject(); writer.WriteEndObject(); }
                else writer.WriteNull(name);
                return;
            }
            switch (value.Type)
            {
                case DataType.Boolean:
                    if (name == null) writer.WriteBooleanValue(value.Boolean);
                    else writer.WriteBoolean(name, value.Boolean);
                    break;
                case DataType.Number:
                    if (name == null) writer.WriteNumberValue(value.Number);
                    else writer.WriteNumber(name, value.Number);
                    break;
                case DataType.String:
                    if (name == null) writer.WriteStringValue(value.String);
                    else writer.WriteString(name, value.String);
                    break;
                case DataType.Table:
                    WriteTable(writer, value.Table, name);
                    break;
                // Functions, userdata and other types are sent as their printed text.
                default:
                    if (name == null) writer.WriteStringValue(value.ToPrintString());
                    else writer.WriteString(name, value.ToPrintString());
                    break;
            }
        }

        private static void WriteTable(Utf8JsonWriter writer, Table table, string name)
        {
            // A table becomes an array only when keys 1..n are its only keys. `{10,20}` gives
            // `[10,20]`, while `{10, x=1}` has length 1 but two pairs and becomes
            // `{"1":10,"x":1}`. An empty table becomes `{}`.
            int count = table.Length;
            if (count > 0 && table.Pairs.Count() == count)
            {
                if (name == null) writer.WriteStartArray(); else writer.WriteStartArray(name);
                for (int index = 1; index <= count; index++)
                    WriteValue(writer, table.Get(index), null);
                writer.WriteEndArray();
                return;
            }
            if (name == null) writer.WriteStartObject(); else writer.WriteStartObject(name);
            foreach (TablePair pair in table.Pairs)
            {
                // Non-string keys become object names through their printed text.
                string key = pair.Key.Type == DataType.String ? pair.Key.String : pair.Key.ToPrintString();
                WriteValue(writer, pair.Value, key);
            }
            writer.WriteEndObject();
        }

        private static string Text(ControlResult result)
        {
            return result?.Bytes == null ? string.Empty : Encoding.UTF8.GetString(result.Bytes);
        }

        private static DynValue ToLua(Script script, ControlResult result)
        {
            string contentType = result?.ContentType ?? string.Empty;
            // A substring test, so "application/json; charset=utf-8" counts as JSON.
            if (!contentType.Contains("json"))
            {
                // Answers that are not JSON come back as their content type and size.
                var raw = new Table(script);
                raw["contentType"] = result?.ContentType ?? "";
                raw["bytes"] = result?.Bytes?.Length ?? 0;
                return DynValue.NewTable(raw);
            }
            string json = Text(result);
            // An empty JSON body gives Lua nil rather than a parse error.
            if (string.IsNullOrWhiteSpace(json))
                return DynValue.Nil;
            using (JsonDocument document = JsonDocument.Parse(json))
                return FromJson(script, document.RootElement);
        }

        private static DynValue FromJson(Script script, JsonElement element)
        {
            switch (element.ValueKind)
            {
                // Objects become keyed tables and arrays become tables indexed from 1. Every
                // number arrives as a double, and JSON null becomes nil.
                case JsonValueKind.Object:
                {
                    var names = new Table(script);
                    foreach (JsonProperty prop in element.EnumerateObject())
                        names[prop.Name] = FromJson(script, prop.Value);
                    return DynValue.NewTable(names);
                }
                case JsonValueKind.Array:
                {
                    var items = new Table(script);
                    int index = 1;
                    foreach (JsonElement item in element.EnumerateArray())
                        items[index++] = FromJson(script, item);
                    return DynValue.NewTable(items);
                }
                case JsonValueKind.String: return DynValue.NewString(element.GetString());
                case JsonValueKind.Number: return DynValue.NewNumber(element.GetDouble());
                case JsonValueKind.True: return DynValue.True;
                case JsonValueKind.False: return DynValue.False;
                default: return DynValue.Nil;
            }
        }

        // ------------------------------------------------------------------ the endpoint

        /// <summary>since lets a caller ask only for output it has not seen yet.</summary>
        public static string StatusJson(int since)
        {
            // Every field is read under the lock so output and state stay consistent within one
            // answer.
            lock (gate)
            {
                if (current == null)
                    return "{\"running\":false,\"run\":null}";
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"running\":").Append(current.Done ? "false" : "true").Append(',');
                sb.Append("\"run\":").Append(current.Id).Append(',');
                sb.Append("\"name\":").Append(JsonString(current.Name)).Append(',');
                sb.Append("\"startedAt\":").Append(JsonString(current.StartedAt.ToString("s", CultureInfo.InvariantCulture))).Append(',');
                sb.Append("\"outputCount\":").Append(current.Output.Count).Append(',');
                AppendOutput(sb, current, since);
                sb.Append(',');
                sb.Append("\"result\":").Append(JsonString(current.Result)).Append(',');
                sb.Append("\"error\":").Append(JsonString(current.Error));
                sb.Append('}');
                return sb.ToString();
            }
        }

        /// <summary>
        /// ok is true exactly when Error is null; seconds is the wall-clock time since StartedAt
        /// with two decimals, and the whole output is included.
        /// </summary>
        private static string FinishedJson(Run run)
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"ok\":").Append(run.Error == null ? "true" : "false").Append(',');
                sb.Append("\"run\":").Append(run.Id).Append(',');
                sb.Append("\"name\":").Append(JsonString(run.Name)).Append(',');
                sb.Append("\"seconds\":").Append((DateTime.Now - run.StartedAt).TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)).Append(',');
                AppendOutput(sb, run, 0);
                sb.Append(',');
                sb.Append("\"result\":").Append(JsonString(run.Result)).Append(',');
                sb.Append("\"error\":").Append(JsonString(run.Error));
                sb.Append('}');
                return sb.ToString();
            }
        }

        private static void AppendOutput(StringBuilder sb, Run run, int since)
        {
            // A negative `since` is treated as 0. The comma is written before every element but
            // the first so the array stays valid JSON.
            sb.Append("\"since\":").Append(Math.Max(0, since)).Append(',');
            sb.Append("\"output\":[");
            for (int index = Math.Max(0, since); index < run.Output.Count; index++)
            {
                if (index > Math.Max(0, since)) sb.Append(',');
                sb.Append(JsonString(run.Output[index]));
            }
            sb.Append(']');
        }

        private static string JsonString(string value)
        {
            // null becomes the JSON literal null; any other string is quoted and escaped by the
            // serializer.
            return value == null ? "null" : JsonSerializer.Serialize(value);
        }

        /// <summary>
        /// State for one script run, shared between the script thread and callers of Start, Stop
        /// and StatusJson.
        /// </summary>
        private sealed class Run
        {
            public int Id;
            public string Name;
            public DateTime StartedAt;
            /// <summary>
            /// Done and StopRequested are volatile because they are written and read on different
            /// threads without the lock; Result and Error are set before Done becomes true.
            /// </summary>
            public volatile bool Done;
            public volatile bool StopRequested;
            public string Result;
            public string Error;
            public ControlCommand Waiter;
            public readonly List<string> Output = new List<string>();
        }
    }
}
