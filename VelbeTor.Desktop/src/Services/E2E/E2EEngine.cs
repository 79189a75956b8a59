/*
 * Passes every engine request through one native call: strings go in as NUL-terminated UTF-8, and
 * the JSON reply is copied out and then freed. OperateRaw does the raw exchange. Operate parses
 * the reply envelope and turns an error field into E2EEngineException. Stateless calls Operate
 * with an empty device and conversation. IsAvailable probes the library with the same stateless
 * key request that Seal uses.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>
/// All message security runs in one native library, daldara_mls, driven
/// through a single JSON operation entry point.
/// </summary>
public static partial class E2EEngine
{
    private const string Library = "daldara_mls";

    [LibraryImport(Library, EntryPoint = "mc_operate_v2")]
    private static unsafe partial IntPtr mc_operate_v2(
        byte* device,
        byte* conv,
        byte* op);

    [LibraryImport(Library, EntryPoint = "mc_free")]
    private static partial void mc_free(IntPtr value);

    /// <summary>Run one operation, returning the raw response JSON.</summary>
    public static unsafe string OperateRaw(string device, string conversation, string operation)
    {
        // Each string becomes NUL-terminated UTF-8; the buffers are zeroed in the finally below
        // even if the call throws, because the operation JSON can carry attachment keys.
        var dev = ToUtf8Z(device);
        var conv = ToUtf8Z(conversation);
        var op = ToUtf8Z(operation);
        try
        {
            IntPtr result;
            // fixed pins the buffers so the native side sees stable addresses for the whole call.
            fixed (byte* devPtr = dev)
            fixed (byte* convPtr = conv)
            fixed (byte* opPtr = op)
            {
                result = mc_operate_v2(devPtr, convPtr, opPtr);
            }
            if (result == IntPtr.Zero)
            {
                throw new E2EEngineException("加密引擎没有返回结果");
            }
            // The reply belongs to the native library: it is copied into a managed string, then
            // handed back through mc_free even when copying fails.
            try
            {
                return Marshal.PtrToStringUTF8(result) ?? "";
            }
            finally
            {
                mc_free(result);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(dev);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(conv);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(op);
        }
    }

    /// <summary>
    /// Run one operation and return the <c>result</c> element, or throw
    /// <see cref="E2EEngineException"/>.
    /// </summary>
    public static E2EEngineOutput Operate(string device, string conversation, JsonObject operation)
    {
        var raw = OperateRaw(device, conversation, operation.ToJsonString());
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(raw);
        }
        catch (JsonException)
        {
            throw new E2EEngineException("加密引擎返回了无法解析的数据");
        }
        if (node is not JsonObject envelope)
        {
            throw new E2EEngineException("加密引擎返回了无法解析的数据");
        }
        // An error field holding a plain value aborts the operation, with its text as the
        // exception message.
        if (envelope["error"] is JsonValue error)
        {
            throw new E2EEngineException(error.ToString());
        }
        var echoedDevice = envelope["device"] as JsonValue;
        var echoedConversation = envelope["conversation"] as JsonValue;
        // The result is deep-cloned so the returned node has no parent and can be attached to
        // other JSON trees; device and conversation are the values the engine echoed back, or null
        // when absent.
        return new E2EEngineOutput(
            echoedDevice?.GetValue<string>(),
            echoedConversation?.GetValue<string>(),
            envelope["result"]?.DeepClone());
    }

    /// <summary>Stateless helpers (keys, attachments) never touch a session.</summary>
    public static JsonNode? Stateless(JsonObject operation)
        => Operate("", "", operation).Result;

    /// <summary>
    /// Probes whether the native engine loads and answers.
    /// </summary>
    public static bool IsAvailable(out string? error)
    {
        // Only load failures and engine errors count as unavailable; any other exception
        // propagates to the caller.
        try
        {
            Stateless(new JsonObject { ["action"] = "attachment_key" });
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException or E2EEngineException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static byte[] ToUtf8Z(string value)
    {
        // The extra byte stays zero and terminates the string for the native side.
        var bytes = new byte[Encoding.UTF8.GetByteCount(value) + 1];
        Encoding.UTF8.GetBytes(value.AsSpan(), bytes);
        return bytes;
    }
}

public sealed class E2EEngineException(string message) : Exception(message);

public sealed record E2EEngineOutput(string? Device, string? Conversation, JsonNode? Result);
