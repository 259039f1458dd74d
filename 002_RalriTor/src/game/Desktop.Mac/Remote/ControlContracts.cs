/*
 * ControlCommand carries one remote request with its path, method, client and JSON body, and the
 * handler answers it through Completion. ControlResult pairs a status code and content type with
 * the response bytes.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace RalriTor.Data;

public sealed class ControlCommand
{
    public string Path;
    public string Method;
    public string Client = "remote";
    public JsonElement Body;
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting this task from running inline on the
    /// thread that sets the result.
    /// </summary>
    public readonly TaskCompletionSource<ControlResult> Completion
        = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class ControlResult
{
    public int StatusCode = 200;
    public string ContentType;
    public byte[] Bytes;

    public static ControlResult Json(string json, int statusCode = 200) => new()
    {
        StatusCode = statusCode,
        ContentType = "application/json; charset=utf-8",
        Bytes = System.Text.Encoding.UTF8.GetBytes(json),
    };

    /// <summary>
    /// Uses the default status 200.
    /// </summary>
    public static ControlResult Png(byte[] png) => new()
    {
        ContentType = "image/png",
        Bytes = png,
    };
}
