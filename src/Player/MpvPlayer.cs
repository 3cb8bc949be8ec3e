/*
 * Wraps libmpv through source-generated P/Invoke bindings and exposes one player per mpv handle,
 * with methods that send commands, read and write properties as strings, and turn mpv's event
 * queue into .NET events. The constructor sets options, initializes the handle and then starts a
 * background thread that blocks on mpv_wait_event. That thread raises PropertyChanged, EventRaised
 * and LogMessage, so subscribers run off the caller's thread. Every member shares the handle
 * field, and Dispose must stop the event thread before it destroys the handle.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace NorviRia.Player;

internal static partial class MpvNative
{
    private const string Lib = "libmpv-2.dll";

    [LibraryImport(Lib)] internal static partial nint mpv_create();
    [LibraryImport(Lib)] internal static partial int mpv_initialize(nint ctx);
    [LibraryImport(Lib)] internal static partial void mpv_terminate_destroy(nint ctx);
    [LibraryImport(Lib)] internal static partial nint mpv_wait_event(nint ctx, double timeout);
    [LibraryImport(Lib)] internal static partial void mpv_wakeup(nint ctx);
    [LibraryImport(Lib)] internal static partial void mpv_free(nint data);
    [LibraryImport(Lib)] internal static partial nint mpv_error_string(int error);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int mpv_set_option_string(nint ctx, string name, string data);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int mpv_set_property_string(nint ctx, string name, string data);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint mpv_get_property_string(nint ctx, string name);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int mpv_observe_property(nint ctx, ulong replyUserdata, string name, MpvFormat format);

    /// <summary>
    /// The argument array must be a NULL-terminated list of UTF-8 string pointers; Run builds it.
    /// </summary>
    [LibraryImport(Lib)]
    internal static partial int mpv_command(nint ctx, nint[] args);

    [LibraryImport(Lib)]
    internal static partial int mpv_command_async(nint ctx, ulong replyUserdata, nint[] args);

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int mpv_request_log_messages(nint ctx, string minLevel);
}

/// <summary>libmpv player binding. Events are delivered
/// via PropertyChanged/EventRaised/LogMessage on a background thread.</summary>
internal sealed class MpvPlayer : IDisposable
{
    private nint _ctx;
    private readonly Thread _eventThread;
    private int _disposed;

    public event Action<string, object?>? PropertyChanged;
    public event Action<string, string?>? EventRaised;
    public event Action<string, string>? LogMessage;

    /// <summary>
    /// When wid is zero no wid option is set. The other options are applied in order before
    /// initialization, and a rejected option only logs a warning.
    /// </summary>
    public MpvPlayer(nint wid, IEnumerable<KeyValuePair<string, string>> options)
    {
        _ctx = MpvNative.mpv_create();
        if (_ctx == 0) throw new InvalidOperationException("mpv_create failed");

        // Initial options (video output host window). Failures are non-fatal: warn + continue
        // so hwdec/profile issues don't block startup.
        try
        {
            if (wid != 0)
                Check(MpvNative.mpv_set_option_string(_ctx, "wid", wid.ToInt64().ToString(CultureInfo.InvariantCulture)), "wid");
            foreach (var (name, data) in options)
            {
                int rc = MpvNative.mpv_set_option_string(_ctx, name, data);
                if (rc < 0) Log.Warn($"mpv option {name}={data}: {ErrorString(rc)}"); // no handler can be subscribed yet
            }

            // Options are set before this call, and initialization must succeed before the event
            // thread may wait on the handle.
            Check(MpvNative.mpv_initialize(_ctx), "initialize");
        }
        catch
        {
            MpvNative.mpv_terminate_destroy(_ctx); // the caller gets no player to dispose
            throw;
        }

        // The return code is ignored. Messages at warn level and above arrive as LogMessage events
        // on the event thread.
        MpvNative.mpv_request_log_messages(_ctx, "warn");

        // The thread starts only after initialization has succeeded; as a background thread it
        // does not keep the process alive.
        _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "mpv-events" };
        _eventThread.Start();
    }

    /// <summary>
    /// Changes are delivered later through HandleProperty, and the format chooses the boxed type,
    /// for example Flag yields bool and Double yields double.
    /// </summary>
    public void Observe(string name, MpvFormat format) =>
        Check(MpvNative.mpv_observe_property(_ctx, 0, name, format), "observe " + name);

    /// <summary>
    /// Returns mpv's code, which is negative on failure, or -1 once the handle is gone.
    /// </summary>
    public int Command(params string[] args) => Run(args, false);
    public void CommandAsync(params string[] args) => Run(args, true);

    public bool TrySetProperty(string name, string value) =>
        _ctx != 0 && MpvNative.mpv_set_property_string(_ctx, name, value) >= 0;

    public string? GetProperty(string name)
    {
        if (_ctx == 0) return null;
        var p = MpvNative.mpv_get_property_string(_ctx, name);
        if (p == 0) return null;
        try { return Marshal.PtrToStringUTF8(p); }
        finally { MpvNative.mpv_free(p); }
    }

    /// <summary>
    /// Parses the property's string form with the invariant culture, so "1.5" gives 1.5; a missing
    /// or unparsable value gives null.
    /// </summary>
    public double? GetDouble(string name) =>
        double.TryParse(GetProperty(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Falls back to the numeric code as text when mpv returns no string.
    /// </summary>
    public static string ErrorString(int code) =>
        Marshal.PtrToStringUTF8(MpvNative.mpv_error_string(code)) ?? code.ToString(CultureInfo.InvariantCulture);

    // ---------------- internals ----------------

    private int Run(string[] args, bool async)
    {
        if (_ctx == 0) return -1;
        // For ["loadfile", "a.mkv"] this gives three slots, and the last slot stays 0.
        var native = new nint[args.Length + 1]; // terminating NULL included
        try
        {
            for (int i = 0; i < args.Length; i++)
                native[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            // The native strings are freed in finally right after this call returns.
            var rc = async
                ? MpvNative.mpv_command_async(_ctx, 0, native)
                : MpvNative.mpv_command(_ctx, native);
            if (rc < 0) LogMessage?.Invoke("warn", $"command {args[0]}: {ErrorString(rc)}");
            return rc;
        }
        finally
        {
            // Zero slots are skipped, so if an allocation throws partway, only the strings already
            // allocated are freed.
            foreach (var p in native) if (p != 0) Marshal.FreeCoTaskMem(p);
        }
    }

    private void EventLoop()
    {
        while (true)
        {
            // A timeout of -1 blocks until mpv posts an event or mpv_wakeup is called.
            var evPtr = MpvNative.mpv_wait_event(_ctx, -1);
            var ev = Marshal.PtrToStructure<MpvEvent>(evPtr);
            try
            {
                switch (ev.EventId)
                {
                    case MpvEventId.None:
                        // A wakeup without disposal just loops again.
                        if (_disposed != 0) return; // woken by Dispose
                        continue;
                    // Reached after the "quit" command that Dispose sends, which ends the thread.
                    case MpvEventId.Shutdown:
                        return;
                    case MpvEventId.PropertyChange:
                        HandleProperty(ev.Data);
                        break;
                    case MpvEventId.LogMessage:
                        var lm = Marshal.PtrToStructure<MpvEventLogMessage>(ev.Data);
                        LogMessage?.Invoke(
                            Marshal.PtrToStringUTF8(lm.Level) ?? "",
                            $"[{Marshal.PtrToStringUTF8(lm.Prefix)}] {Marshal.PtrToStringUTF8(lm.Text)?.TrimEnd()}");
                        break;
                    case MpvEventId.EndFile:
                        var ef = Marshal.PtrToStructure<MpvEventEndFile>(ev.Data);
                        // An error end becomes "error:" plus mpv's message; any other reason
                        // becomes the lowercased enum name.
                        var reason = ef.Reason == MpvEndFileReason.Error
                            ? "error:" + ErrorString(ef.Error)
                            : ef.Reason.ToString().ToLowerInvariant();
                        EventRaised?.Invoke("end-file", reason);
                        break;
                    case MpvEventId.StartFile:
                        EventRaised?.Invoke("start-file", null);
                        break;
                    case MpvEventId.FileLoaded:
                        EventRaised?.Invoke("file-loaded", null);
                        break;
                    case MpvEventId.PlaybackRestart:
                        EventRaised?.Invoke("playback-restart", null);
                        break;
                    case MpvEventId.VideoReconfig:
                        EventRaised?.Invoke("video-reconfig", null);
                        break;
                    case MpvEventId.Seek:
                        EventRaised?.Invoke("seek", null);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps one faulty subscriber or bad event from stopping the loop
                // for good.
                LogMessage?.Invoke("error", $"event handler failed: {ex.Message}");
            }
        }
    }

    private void HandleProperty(nint data)
    {
        var p = Marshal.PtrToStructure<MpvEventProperty>(data);
        var name = Marshal.PtrToStringUTF8(p.Name) ?? "";
        object? value = null;
        // A zero data pointer means the property has no value, and subscribers then get null.
        if (p.Data != 0)
        {
            // Double is read as raw 64 bits and reinterpreted. The string formats point to a char
            // pointer, so that pointer is read first and then decoded.
            value = p.Format switch
            {
                MpvFormat.Flag => Marshal.ReadInt32(p.Data) != 0,
                MpvFormat.Int64 => Marshal.ReadInt64(p.Data),
                MpvFormat.Double => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p.Data)),
                MpvFormat.String or MpvFormat.OsdString
                    => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(p.Data)),
                _ => null,
            };
        }
        PropertyChanged?.Invoke(name, value);
    }

    private void Check(int code, string what)
    {
        if (code < 0) throw new InvalidOperationException($"mpv {what} failed: {ErrorString(code)}");
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first of several concurrent calls proceed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0 || _ctx == 0) return;
        // Asynchronous quit makes mpv post Shutdown, which ends EventLoop without Dispose blocking
        // on the command.
        Run(["quit"], async: true);
        // The first join waits up to three seconds for the Shutdown path.
        if (!_eventThread.Join(TimeSpan.FromSeconds(3)))
        {
            // The loop still runs on the handle: woken, it returns, and only then is the handle destroyed.
            MpvNative.mpv_wakeup(_ctx);
            _eventThread.Join();
        }
        // The handle is destroyed only after the thread has exited, and zeroing it makes later
        // calls return early.
        MpvNative.mpv_terminate_destroy(_ctx);
        _ctx = 0;
    }
}
