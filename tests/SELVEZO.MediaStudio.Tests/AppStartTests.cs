/*
 * Checks start-up in one process. Two SingleInstanceService objects share the per-user mutex and
 * pipe name, so one becomes primary and the other sends its LaunchRequest over the pipe. Once the
 * primary is disposed, forwarding fails and the other copy can become primary. A second test
 * checks that legacy media cleanup leaves only settings.json.
 */
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

public class AppStartTests
{
    [Fact]
    public async Task A_second_copy_forwards_its_launch_request_to_the_primary()
    {
        // Created outside the primary's using block so it outlives the primary and can take over
        // afterwards.
        using var second = new SingleInstanceService();
        var received = new TaskCompletionSource<LaunchRequest>();
        using (var primary = new SingleInstanceService())
        {
            Assert.True(primary.TryBecomePrimary());
            Assert.False(second.TryBecomePrimary());
            primary.StartServer(request =>
            {
                received.TrySetResult(request);
                return Task.CompletedTask;
            });

            // As App.OnStartup forwards: blocking a UI thread whose context runs no posted work.
            var forwarded = false;
            // The thread's context drops every posted callback, so a continuation captured there
            // would never run. ForwardAsync must finish off that context, or GetResult blocks and
            // the join below times out.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                forwarded = second.ForwardAsync(new LaunchRequest(["/media/a.mp4", "https://example.com/live.m3u8"], true), timeout.Token)
                    .GetAwaiter().GetResult();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(10)), "the second copy hangs");
            Assert.True(forwarded);
            // The handler runs only after the reply byte is written, so it may still be pending
            // when forwarded is already true.
            var request = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(["/media/a.mp4", "https://example.com/live.m3u8"], request.Files);
            Assert.True(request.ForceNewWindow);
        }

        // With the primary gone, forwarding gives up at the timeout and the second copy takes over.
        using var shortWait = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        Assert.False(await second.ForwardAsync(new LaunchRequest([]), shortWait.Token));
        // The name is free now: the primary released its mutex on dispose, and this object
        // disposed the handle it opened while failing earlier.
        Assert.True(second.TryBecomePrimary());
    }

    private sealed class BlockedUiContext : SynchronizationContext
    {
        /// <summary>
        /// Discards the callback, like a UI thread that is blocked waiting.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public void Cleanup_keeps_settings_json_and_removes_the_rest()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selvezo-appdata-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "thumbnails"));
        File.WriteAllText(Path.Combine(folder, "thumbnails", "a.jpg"), "x");
        File.WriteAllText(Path.Combine(folder, "history.json"), "[]");
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{}");
        try
        {
            PrivacyCleanupService.RemoveLegacyMediaData(folder);
            // The thumbnails folder with its file and history.json are both gone, and
            // settings.json keeps its content.
            Assert.Equal(["settings.json"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(folder, "settings.json")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
