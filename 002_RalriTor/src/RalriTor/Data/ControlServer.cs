using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GustUI.Export;
using GustUI.Managers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selbevex.Audio;
using Selbevex.Data;
using Selbevex.Webcore;

namespace RalriTor.Data;

// Console.Out while the control server runs: everything still reaches the terminal, and the
// last lines written are kept for /log.
internal sealed class ControlLogSink : TextWriter
{
	/// <summary>
	/// Holds only the newest 1000 lines; the oldest is dropped first once that count is passed.
	/// </summary>
	const int Capacity = 1000;

	readonly TextWriter inner;
	readonly object gate = new object();
	readonly Queue<string> lines = new Queue<string>();

	public ControlLogSink(TextWriter inner) => this.inner = inner;

	public override Encoding Encoding => inner.Encoding;

	/// <summary>
	/// Text written with Write but no newline reaches the terminal and is never recorded; only
	/// WriteLine calls feed the snapshot.
	/// </summary>
	public override void Write(string value) => inner.Write(value);

	public override void WriteLine(string value)
	{
		inner.WriteLine(value);
		// WriteLine can come from any thread while the worker thread reads Snapshot, so the queue
		// is touched only under gate.
		lock (gate)
		{
			// A null line is stored as an empty string, so a snapshot never holds null.
			lines.Enqueue(value ?? "");
			while (lines.Count > Capacity) lines.Dequeue();
		}
	}

	public string[] Snapshot()
	{
		// The copy is made under the lock, so the caller can read it without holding gate.
		lock (gate) return lines.ToArray();
	}
}

// The debug control plane: an HTTP server an outside process drives the running app through.
// Requests are parked on a worker thread and queued as ControlCommands; the game thread takes
// them off the queue and completes them.
public static class ControlServer
{
	/// <summary>
	/// Null means not running; Listen reads this field to decide when to stop.
	/// </summary>
	static HttpListener listener;

	/// <summary>The listener thread, while the server is running.</summary>
	static Thread listenerThread = null;

	/// <summary>Commands waiting for the game thread.</summary>
	static readonly ConcurrentQueue<ControlCommand> queue = new ConcurrentQueue<ControlCommand>();

	/// <summary>The terminal Console.Out displaced so the log tail could see it, while listening.</summary>
	static System.IO.TextWriter originalConsoleOut = null;

	static ControlLogSink logSink;

	public static bool IsRunning => listener != null;

	/// <summary>The port the server listens on, or 0 while it is not running.</summary>
	public static int Port { get; private set; }

	// GETs that are allowed: they only report state. (Cross-origin requests still die on the
	// Origin check before this is consulted.)
	static readonly HashSet<string> ReadOnlyPaths = new HashSet<string>(StringComparer.Ordinal) {
		"log", "stats", "tree", "screenshot", "cursor", "shortcuts", "client",
		"settings", "layout", "window",
		"transport", "capture", "clips", "script", "input", "usage-stats" };

	public static bool Start(int port)
	{
		// A call while running keeps the current port, even if a different one is asked for;
		// SetEnabled stops the server first to change ports.
		if(listener != null) return true;
		// Record timings for the stats endpoint.
		FrameProfiler.Enabled = true;
		AudioCostProfiler.SetSessionOverride(true, UserPreferences.ShowPipelineCost);
		Telemetry.Enabled = true;

		// Tee console writes for /log: every Console.WriteLine in the app lands in a ring buffer
		// the control loop can read back. Only while the server runs — the displaced terminal
		// writer is restored on Stop().
		originalConsoleOut = Console.Out;
		logSink = new ControlLogSink(originalConsoleOut);
		Console.SetOut(logSink);
		ControlCommandExecutor.LogSnapshot = logSink.Snapshot;

		try {
			// Bind the loopback addresses only; see StartListener.
			listener = StartListener(port);
			Port = port;
		} catch (System.Exception ex) {
			// A second ralritor on the same port, or the port reserved by something else: the
			// app runs fine without a control plane, so dying here would be the wrong trade.
			Console.WriteLine($"[control] failed to listen on http://127.0.0.1:{port}/: {ex.Message}");
			// Undoes the console tee and the audio override set above, so a failed start leaves
			// the console as it was.
			listener = null;
			Port = 0;
			Console.SetOut(originalConsoleOut);
			logSink = null;
			ControlCommandExecutor.LogSnapshot = null;
			AudioCostProfiler.SetSessionOverride(false, UserPreferences.ShowPipelineCost);
			return false;
		}
		// Started only after listener is assigned, because Listen reads the static field and would
		// exit at once on null.
		listenerThread = new Thread(() => Listen()) { IsBackground = true, Name = "ControlServer" };
		listenerThread.Start();
		// The localhost prefix is present only when the non-Windows binding with both names
		// started.
		Console.WriteLine($"[control] listening on http://127.0.0.1:{port}/" +
			(listener.Prefixes.Contains($"http://localhost:{port}/") ? $" and http://localhost:{port}/" : ""));
		return true;
	}

	/// <summary>
	/// Bind the control listener to 127.0.0.1, plus [::1] on Windows or the `localhost` name
	/// elsewhere. When the extra binding can't be started, 127.0.0.1 alone is bound.
	/// </summary>
	static HttpListener StartListener(int port)
	{
		// On Windows a failing l.Start() is not caught here; it reaches the catch in Start.
		if (OperatingSystem.IsWindows())
		{
			var l = new HttpListener();
			l.Prefixes.Add($"http://127.0.0.1:{port}/");
			try { l.Prefixes.Add($"http://[::1]:{port}/"); }
			catch (System.Exception ex)
			{
				Console.WriteLine("[control] no IPv6 loopback (" + ex.Message + ") — " +
					"use 127.0.0.1 rather than localhost to avoid a fallback delay");
			}
			l.Start();
			return l;
		}

		var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		// `localhost` may resolve to ::1 rather than 127.0.0.1, so the name is bound as well.
		listener.Prefixes.Add($"http://localhost:{port}/");
		try { listener.Start(); return listener; }
		catch (System.Exception ex)
		{
			Console.WriteLine("[control] could not also listen on http://localhost:" + port +
				"/ (" + ex.Message + ") — use 127.0.0.1");
			// Closed before the fallback binds, so it releases the port.
			try { listener.Close(); } catch (ObjectDisposedException) { }
		}
		var fallback = new HttpListener();
		fallback.Prefixes.Add($"http://127.0.0.1:{port}/");
		fallback.Start();
		return fallback;
	}

	public static void Stop()
	{
		// The field is cleared first so Listen's loop condition fails; Stop/Close then make a
		// blocked GetContext throw, which ends the loop. Calling this while not running is
		// harmless.
		var wasListening = listener;
		listener = null;
		Port = 0;
		try { wasListening?.Stop(); wasListening?.Close(); } catch (ObjectDisposedException) { }
		// The console is restored only while the sink is still installed, so a second Stop cannot
		// swap Console.Out back twice.
		if (logSink != null)
		{
			Console.SetOut(originalConsoleOut);
			logSink = null;
			ControlCommandExecutor.LogSnapshot = null;
		}
		AudioCostProfiler.SetSessionOverride(false, UserPreferences.ShowPipelineCost);
	}

	/// <summary>Called on the game thread each frame: the next command, if any.</summary>
	public static bool TryDequeue([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ControlCommand command) => queue.TryDequeue(out command);

	// --- HTTP plumbing (worker thread) ---------------------------------------------------

	static void Listen()
	{
		while (listener != null && listener.IsListening)
		{
			HttpListenerContext context;
			// GetContext blocks; once the listener is stopped it throws, and the thread ends.
			try { context = listener.GetContext(); }
			catch (Exception) { break; }
			// Not awaited, so requests are served concurrently; HandleAsync catches its own
			// exceptions.
			_ = HandleAsync(context);
		}
	}

	/// <summary>
	/// Why a request dies before it can reach the game thread — or null to let it through.
	/// Only loopback Host headers pass; requests a web page sent (an Origin header, or a
	/// Sec-Fetch-Site other than "none") are refused; GET only answers the read-only paths,
	/// DELETE only /hover, and POST bodies must be JSON.
	/// </summary>
	static string RejectionFor(HttpListenerRequest request, string path, out int status)
	{
		// 403 unless a method check below sets another status.
		status = (int)HttpStatusCode.Forbidden;

		// A missing Host falls back to UserHostName; an empty value fails the loopback check.
		var host = (request.Headers["Host"] ?? request.UserHostName ?? string.Empty).Trim();
		// The port the request actually arrived on is preferred over the stored Port.
		var boundPort = request.LocalEndPoint?.Port ?? Port;
		if (!IsLoopbackHost(host, boundPort))
			return $"Host must be 127.0.0.1:{boundPort} or localhost:{boundPort}";

		// A browser page carries its origin.
		if (request.Headers["Origin"] != null)
			return "requests from a web page are not accepted (Origin header present)";
		// A navigation the user started says Sec-Fetch-Site: none, and scripts or curl send no
		// Sec-Fetch-Site at all; anything else came from a web page.
		var site = request.Headers["Sec-Fetch-Site"];
		if (site != null && !string.Equals(site.Trim(), "none", StringComparison.OrdinalIgnoreCase))
			return $"requests from a web page are not accepted (Sec-Fetch-Site: {site})";

		var method = request.HttpMethod;
		if (method == "GET")
		{
			// path is already trimmed and lowercased, so "/Stats/" matches "stats".
			if (!ReadOnlyPaths.Contains(path))
			{
				status = (int)HttpStatusCode.MethodNotAllowed;
				return $"/{path} changes state and only answers POST";
			}
			return null;
		}
		if (method == "DELETE")
		{
			if (path != "hover")
			{
				status = (int)HttpStatusCode.MethodNotAllowed;
				return "DELETE is only accepted on /hover";
			}
			return null;
		}
		// HEAD, PUT and every other method end here.
		if (method != "POST")
		{
			status = (int)HttpStatusCode.MethodNotAllowed;
			return $"{method} is not accepted; use GET or POST";
		}
		// Demanding the real content type is what stops a plain HTML form POST from firing.
		if (request.HasEntityBody && !IsJsonContentType(request.ContentType))
		{
			// 415 Unsupported Media Type. A POST with no body passes without any content type.
			status = 415;
			return "POST bodies must be sent as Content-Type: application/json " +
				   "(curl: --json, or -H \"Content-Type: application/json\")";
		}
		return null;
	}

	/// <summary>Host names count as loopback only with the server's port, in any of the
	/// three loopback spellings.</summary>
	static bool IsLoopbackHost(string host, int port)
	{
		// Invariant culture keeps the port in plain ASCII digits.
		var suffix = ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
		foreach (var loopback in new[] { "127.0.0.1", "localhost", "[::1]" })
			if (string.Equals(host, loopback + suffix, StringComparison.OrdinalIgnoreCase)) return true;
		// The default port may be left out.
		if (port == 80)
			foreach (var loopback in new[] { "127.0.0.1", "localhost", "[::1]" })
				if (string.Equals(host, loopback, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	/// <summary>
	/// Parameters after ';' are ignored: "application/json; charset=utf-8" passes, "text/plain"
	/// does not.
	/// </summary>
	static bool IsJsonContentType(string contentType) =>
		!string.IsNullOrEmpty(contentType) &&
		string.Equals(contentType.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase);

	static async Task HandleAsync(HttpListenerContext ctx)
	{
		try {
			var path = ctx.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant();

			var rejection = RejectionFor(ctx.Request, path, out var rejectedStatus);
			if (rejection != null) {
				Console.WriteLine($"[control] refused {ctx.Request.HttpMethod} /{path}: {rejection}");
				// Read-only paths accept GET and POST; every other path is advertised as POST
				// only.
				if (rejectedStatus == (int)HttpStatusCode.MethodNotAllowed)
					ctx.Response.AddHeader("Allow", ReadOnlyPaths.Contains(path) ? "GET, POST" : "POST");
				// The message goes through the serializer so any quotes in it are escaped inside
				// the JSON string.
				var refused = Encoding.UTF8.GetBytes("{\"error\":" + JsonSerializer.Serialize(rejection) + "}");
				ctx.Response.StatusCode = rejectedStatus;
				ctx.Response.ContentType = "application/json; charset=utf-8";
				ctx.Response.ContentLength64 = refused.Length;
				await ctx.Response.OutputStream.WriteAsync(refused, 0, refused.Length);
				return;
			}

			// Answered here, on the worker thread, so the log stays readable even while the
			// game thread isn't taking commands.
			if (path == "log") {
				// After Stop the sink is null and the answer is an empty array.
				var logJson = System.Text.Json.JsonSerializer.Serialize(logSink?.Snapshot() ?? System.Array.Empty<string>());
				var logBytes = System.Text.Encoding.UTF8.GetBytes(logJson);
				ctx.Response.ContentType = "application/json; charset=utf-8";
				ctx.Response.ContentLength64 = logBytes.Length;
				await ctx.Response.OutputStream.WriteAsync(logBytes, 0, logBytes.Length);
				return;
			}
			// MCP streamable HTTP — speaks this host's own commands through the same queue.
			if (path == "mcp") {
				await HandleMcpAsync(ctx);
				return;
			}

			var cmd = new ControlCommand {
				Path = path,
				Method = ctx.Request.HttpMethod,
				Client = ctx.Request.Headers["X-Selbevex-Client"] ?? "remote"
			};
			// An empty or whitespace body leaves Body unset. Malformed JSON throws and is answered
			// with a 500.
			if (ctx.Request.HttpMethod == "POST" && ctx.Request.HasEntityBody) {
				using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
				var body = await reader.ReadToEndAsync();
				if (!string.IsNullOrWhiteSpace(body)) {
					using var doc = JsonDocument.Parse(body);
					// Cloned because the document is disposed at the end of this block, and the
					// clone has to outlive it.
					cmd.Body = doc.RootElement.Clone();
				}
			} else if (ctx.Request.QueryString.Count > 0) {
				// Otherwise the arguments come from the query string, each value as a JSON string.
				var obj = new JsonObject();
				// A bare "?flag" has a null key and is skipped. A repeated key yields its values
				// joined by commas, e.g. "?a=1&a=2" gives "1,2".
				foreach (string key in ctx.Request.QueryString.AllKeys)
				{
					if (string.IsNullOrEmpty(key)) continue;
					// Every value becomes a JSON string: "?x=5" gives {"x":"5"}, never the number
					// 5.
					obj[key] = (JsonNode)ctx.Request.QueryString[key];
				}
				using var doc = JsonDocument.Parse(obj.ToJsonString());
				cmd.Body = doc.RootElement.Clone();
			}

			queue.Enqueue(cmd);
			// Waits until the game thread completes the command; the request stays open until
			// then.
			var result = await cmd.Completion.Task;
			ctx.Response.StatusCode = result.StatusCode;
			ctx.Response.ContentType = result.ContentType;
			ctx.Response.ContentLength64 = result.Bytes.Length;
			await ctx.Response.OutputStream.WriteAsync(result.Bytes, 0, result.Bytes.Length);
		} catch (Exception ex) {
			try {
				// Headers may already be sent at this point, so setting the status or writing can
				// throw; that is swallowed.
				ctx.Response.StatusCode = 500;
				var bytes = Encoding.UTF8.GetBytes(ex.Message);
				await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
			} catch (Exception) { /* connection already gone */ }
		} finally { ctx.Response.Close(); }
	}

	/// <summary>The MCP streamable-HTTP endpoint: protocol handshakes answer here, on the
	/// worker thread, and a tool call is queued as a ControlCommand like any other request.
	/// Stateless: no session ids, and only POST is answered.</summary>
	static async Task HandleMcpAsync(HttpListenerContext ctx)
	{
		// Answered with an empty 405; HandleAsync's finally closes the response.
		if (ctx.Request.HttpMethod != "POST") {
			ctx.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
			return;
		}
		var body = string.Empty;
		if (ctx.Request.HasEntityBody) {
			using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
			body = await reader.ReadToEndAsync();
		}
		var plan = McpProtocol.PlanFor(body);
		if (plan.Kind == McpProtocol.PlanKind.None) {
			ctx.Response.StatusCode = 202; // notifications: acknowledged, no body
			return;
		}
		string json;
		if (plan.Kind == McpProtocol.PlanKind.Immediate) {
			json = plan.Json;
		} else {
			var cmd = new ControlCommand { Path = plan.Path, Method = plan.Method };
			// Bad arguments are reported inside the MCP reply with HTTP 200, not as an HTTP error.
			try {
				using var doc = JsonDocument.Parse(plan.Body);
				cmd.Body = doc.RootElement.Clone();
			} catch (JsonException ex) {
				json = McpProtocol.ToolFailure(plan.Id, "Bad arguments: " + ex.Message);
				await WriteMcpAsync(ctx, json);
				return;
			}
			queue.Enqueue(cmd);
			var result = await cmd.Completion.Task;
			json = McpProtocol.WrapToolResult(plan.Id, result.StatusCode, result.ContentType, result.Bytes);
		}
		await WriteMcpAsync(ctx, json);
	}

	/// <summary>json out — the streamable-HTTP response shape.</summary>
	static async Task WriteMcpAsync(HttpListenerContext ctx, string json)
	{
		var bytes = Encoding.UTF8.GetBytes(json);
		// Always 200; tool failures travel inside the JSON.
		ctx.Response.StatusCode = 200;
		ctx.Response.ContentType = "application/json";
		ctx.Response.ContentLength64 = bytes.Length;
		await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
	}
}

public static class ControlServerBridge
{
	public static bool TryDequeue([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ControlCommand command) => ControlServer.TryDequeue(out command);

	/// <summary>Starts, stops or moves the control server to match the preference.</summary>
	public static bool SetEnabled(bool enabled, int port)
	{
		// Turning the server off when it is already off counts as success.
		if (!enabled)
		{
			if (ControlServer.IsRunning) ControlServer.Stop();
			return true;
		}
		// A port change means stop and start again on the new port.
		if (ControlServer.IsRunning && ControlServer.Port != port)
			ControlServer.Stop();
		// False only when Start fails to bind.
		return ControlServer.IsRunning || ControlServer.Start(port);
	}
}

public static class DebugPanelBridge
{
	public static void SetVisible(bool visible) {}
}
