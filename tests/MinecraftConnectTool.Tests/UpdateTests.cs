/*
 * Tests the update page against a local HTTP server. A newer version must be shown, and its
 * package downloaded beside the program with progress reported. Same or older versions and an
 * unreachable address must be handled, and the debug action must switch to the beta channel.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MinecraftConnectTool.Services;
using MinecraftConnectTool.ViewModels.Pages;
using MinecraftConnectTool.Views.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MinecraftConnectTool.Tests;

public class UpdateTests
{
    /// <summary>A local HTTP server of the test's own, serving these files until disposed.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FileServer(Dictionary<string, byte[]> files)
        {
            // Binding port 0 lets the OS pick a free port, which is read back and released before
            // HttpListener claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Files are looked up by path only, so query strings are ignored and any other
                    // path gets 404.
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    {
                        // The length is set before writing so the body goes out with a
                        // Content-Length header instead of chunked.
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else context.Response.StatusCode = 404;
                    // Closing the response completes it and lets the loop wait for the next
                    // request.
                    context.Response.Close();
                }
            });
        }

        public string Address { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The JSON names the version, a changelog and the download file name the page saves under.
    /// </summary>
    private static byte[] Document(string version) => Encoding.UTF8.GetBytes(
        $"{{\"version\":\"{version}\",\"changelog\":\"changes of {version}\",\"download\":\"MinecraftConnectTool-test.zip\"}}");

    [AvaloniaFact]
    public async Task NewerVersionIsShownAndItsPackageDownloadedBesideTheProgram()
    {
        // Random bytes make the byte-for-byte comparison of the saved file meaningful.
        var package = new byte[300_000];
        Random.Shared.NextBytes(package);
        using var server = new FileServer(new()
        {
            ["/stable.json"] = Document("0.0.99.0"),
            ["/MinecraftConnectTool-test.zip"] = package,
        });
        TestEnvironment.ResetSettings(("UpdateAddress", server.Address));
        var page = new UpdatePage();
        // Shown in a window so the page's load-time check runs; nothing here calls CheckUpdate.
        new Window { Content = page }.Show();
        var update = (UpdatePageViewModel)page.DataContext!;
        TestEnvironment.WaitUntil(() => update.CloudVersion == "0.0.99.0");
        Assert.Equal("changes of 0.0.99.0", update.UpdateLogContent);
        Assert.True(update.HasNewUpdate);
        Assert.True(update.CanUpdate);
        Assert.Equal("立即更新", update.UpdateButtonText);

        // Every ProgressValue change is recorded, so the test can require steps in between and a
        // final 100.
        var progress = new List<double>();
        update.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(update.ProgressValue)) progress.Add(update.ProgressValue);
        };
        await update.UpdateNowCommand.ExecuteAsync(null);

        string target = Path.Combine(AppContext.BaseDirectory, "MinecraftConnectTool-test.zip");
        try
        {
            Assert.Equal(package, File.ReadAllBytes(target));
            Assert.True(progress.Count > 2);
            Assert.Equal(100, progress.Last());
            Assert.True(update.IsProgressVisible);
            Assert.Contains(target, update.UpdateLogContent);
        }
        finally
        {
            File.Delete(target);
        }
    }

    [AvaloniaFact]
    public async Task SameOrOlderVersionIsNoUpdateAndNoAnswerIsAFailure()
    {
        // The running version and a fixed version the test treats as older must both count as no
        // update.
        foreach (string version in new[] { App.Version, "0.0.6.103" })
        {
            using var server = new FileServer(new() { ["/stable.json"] = Document(version) });
            TestEnvironment.ResetSettings(("UpdateAddress", server.Address));
            var update = new UpdatePageViewModel();
            await update.CheckUpdateCommand.ExecuteAsync(null);
            Assert.Equal(version, update.CloudVersion);
            Assert.False(update.HasNewUpdate);
            Assert.False(update.CanUpdate);
            Assert.Equal("已是最新版本", update.UpdateButtonText);
        }

        // The parts compare as numbers: 10 is greater than 9, although "0.0.10" sorts before
        // "0.0.9" as text.
        Assert.True(UpdatePageViewModel.IsNewer("0.0.10", "0.0.9"));
        Assert.False(UpdatePageViewModel.IsNewer("0.0.9", "0.0.10"));

        // Port 9 on loopback has no server, so the fetch fails and the page must report the
        // failure instead of a version.
        TestEnvironment.ResetSettings(("UpdateAddress", "http://127.0.0.1:9"));
        var unanswered = new UpdatePageViewModel();
        await unanswered.CheckUpdateCommand.ExecuteAsync(null);
        Assert.Equal("获取失败", unanswered.CloudVersion);
        Assert.Contains("获取更新信息失败", unanswered.UpdateLogContent);
        Assert.False(unanswered.CanUpdate);
    }

    [AvaloniaFact]
    public async Task DebugActionSwitchesToTheBetaDocumentAndSavesTheChannel()
    {
        using var server = new FileServer(new()
        {
            ["/stable.json"] = Document("0.0.8.0"),
            ["/beta.json"] = Document("0.0.9.1"),
        });
        // Turning Debug on shows the debug action; no UpdateChannel is set, so the page starts on
        // the stable channel.
        TestEnvironment.ResetSettings(("UpdateAddress", server.Address), ("Debug", true));
        var update = new UpdatePageViewModel();
        Assert.True(update.IsDebugVisible);
        Assert.Equal("正式版", update.UpdateChannel);

        await update.DebugActionCommand.ExecuteAsync(null);

        Assert.Equal("测试版", update.UpdateChannel);
        Assert.Equal("0.0.9.1", update.CloudVersion);
        // The channel is persisted in the settings, not just held by the view model.
        Assert.Equal("beta", SettingsService.Get("UpdateChannel", ""));
    }
}
