using System.IO.Pipes;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// One running copy per user: a named mutex marks the primary copy while it lives, and a named
/// pipe carries the launch requests of later copies to it as one JSON line each, answered with one
/// byte.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    private static readonly string Name = "SELVEZO.MediaStudio." + Environment.UserName;
    private readonly CancellationTokenSource _stop = new();
    private Mutex? _mutex;

    public bool TryBecomePrimary()
    {
        if (_mutex is not null) return true;
        // Only the mutex's existence matters, so nobody owns it and any thread may let it go.
        var mutex = new Mutex(false, Name, out var createdNew);
        if (createdNew)
        {
            _mutex = mutex;
            return true;
        }
        mutex.Dispose();
        return false;
    }

    /// <summary>
    /// Returns true when the primary copy read the request. Runs off the caller's context, since
    /// the app waits for it on the UI thread.
    /// </summary>
    public Task<bool> ForwardAsync(LaunchRequest request, CancellationToken token) =>
        Task.Run(() => SendAsync(request, token));

    private static async Task<bool> SendAsync(LaunchRequest request, CancellationToken token)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(token);
            await using var writer = new StreamWriter(pipe, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), token);
            await writer.FlushAsync(token);
            var reply = new byte[1];
            return await pipe.ReadAsync(reply, token) == 1 && reply[0] == 1;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Serves forwarded requests one connection at a time until disposed.</summary>
    public void StartServer(Func<LaunchRequest, Task> handler)
    {
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    var line = await reader.ReadLineAsync(token);
                    if (line is null || JsonSerializer.Deserialize<LaunchRequest>(line) is not { } request) continue;
                    // The sender is answered first, so a slow open never runs into its timeout.
                    await pipe.WriteAsync(new byte[] { 1 }, token);
                    await pipe.FlushAsync(token);
                    await handler(request);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // A broken connection or request must not stop the server.
                }
            }
        }, token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _mutex?.Dispose();
        _mutex = null;
    }
}
