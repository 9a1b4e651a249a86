using System.Text.Json;
using System.Text.Json.Nodes;

using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Package.Remote;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.Remarks;

namespace Zensaren.Protocol;

/// <summary>
/// Runs protocol text messages against the engine's command dispatcher.
/// </summary>
/// <remarks>
/// <para>
/// Each message comes with a <see cref="Caller" /> -- one connection's identity. The dispatcher serves the whole bus, every caller's commands through
/// the one engine, one at a time; the engine's author and connection are set from the caller around each message, so every change a command makes is
/// attributed to its caller.
/// </para>
/// </remarks>
public sealed partial class EngineDispatcher
{
    /// <summary>
    /// Serves one parsed message and returns the reply plus any diff the command produced; every
    /// failure is turned into an error reply rather than thrown, and the diff is null on every
    /// error path.
    /// </summary>
    private async Task<(object Body, Diff? Diff)> OnCommand(Command command, Caller caller)
    {
        // Declared outside the try so every error reply can still echo the request id, or null if
        // the text never parsed far enough to read one.
        JsonNode? id = null;

        try
        {
            var message = command.Message;

            // Cloned because a JSON node can belong to only one parent, and the id is placed into
            // a new reply.
            id = message["id"]?.DeepClone();

            var method = (string?)message["method"] ?? throw new CommandException("No method.");

            // Commands sent without parameters are not an error.
            var p = message["params"] as JsonObject ?? [];

            // Each command carries the identity of whoever sent it, and the dispatcher runs one message at a time, so setting these two around the
            // call attributes everything a command does to that caller.
            if (caller.Remote)
            {
                // A remote caller may run only the methods its role allows.
                var refused = AllowedRemote(method, p, caller.Role);

                if (refused != null)
                {
                    throw new CommandException(refused);
                }
            }

            // Set only after the role check, so a refused message never changes the engine's
            // author or connection.
            _session.Author = caller.Author;
            _session.Connection = caller.Connection;

            _session.Progress = ReportProgress;
            HostFiles.GuestCall = caller.Remote;

            // Each operation runs with its own cancellation token.
            using var token = new CancellationTokenSource();

            _long = token;
            _session.Cancellation = token.Token;

            // The inner finally restores the engine defaults before any outer catch runs, so the
            // next caller never inherits this caller's identity, progress sink, token or guest
            // flag.
            try
            {
                object? result;
                Diff? diff;

                if (IsRemoteCall(method))
                {
                    var (value, d) = await RemoteCall(method, p);

                    result = value;
                    diff = d;
                }
                else
                {
                    (result, diff) = Dispatch(method, p);
                }

                // Only a full-reset diff that is the result itself is split; the diff returned
                // beside it is passed on untouched.
                if (result is Diff full && full.Reset)
                {
                    // A full diff may come in several parts: every part but the last is recorded as its own frame, and the reply carries the last.
                    var parts = Parts(full);

                    if (parts is { Count: > 1 })
                    {
                        foreach (var part in parts.SkipLast(1))
                        {
                            _callerFrames.Add(DiffFrame(part, caller.Author));
                        }

                        // The reply carries the last part, after the earlier parts have been
                        // queued as frames.
                        full = parts[^1];
                    }

                    // A remote caller gets the state current for its own author.
                    result = caller.Remote ? full with { State = _session.StateFor(caller.Author) } : full;
                }

                // The project files' warnings come before engine warnings; an empty list becomes null so the
                // reply omits the field.
                var fileWarnings = _files.TakeWarnings();
                var engineWarnings = _session.TakeWarnings();
                var warnings = new List<string>(fileWarnings.Count + engineWarnings.Count);

                warnings.AddRange(fileWarnings);
                warnings.AddRange(engineWarnings);

                return (new Reply(id, result, null, warnings.Count > 0 ? warnings : null), diff);
            }
            finally
            {
                _session.Author = "me";
                _session.Connection = null;
                _session.Progress = null;
                _session.Cancellation = CancellationToken.None;
                _long = null;

                HostFiles.GuestCall = false;
            }
        }
        catch (Exception exception) when (exception is ModelException or JsonException or IOException
            or UnauthorizedAccessException or FormatException or InvalidDataException or Zensaren.Package.Remote.RemoteException)
        {
            return (new Reply(id, null, exception.Message, null), null);
        }

        // A timeout or an unreachable server is answered with a short rejection.
        catch (Exception exception) when (exception is TaskCanceledException || Unreachable(exception))
        {
            // Only a TaskCanceledException is reported as a timeout; every other exception
            // reaching this catch was classed as unreachable.
            var rejection = exception is TaskCanceledException
                ? "The server took too long to answer."
                : $"The server could not be reached: {exception.Message}";

            return (new Reply(id, null, rejection, null), null);
        }

        // Any failure the command surface did not class as the caller's own error is reported and the dispatcher keeps serving.
        catch (Exception exception)
        {
            Console.Error.WriteLine($"[engine] {exception}");

            return (new Reply(id, null, $"Internal engine error: {exception.Message}", null), null);
        }
    }
}
