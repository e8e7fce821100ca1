/*
 * Supplies the tests with a headless Avalonia app, a private settings location and a way to wait
 * on the UI thread. The module initializer sets XDG_CONFIG_HOME before any test runs,
 * ResetSettings starts the settings file afresh, and WaitUntil pumps dispatcher jobs while
 * polling. All tests share that one file, so parallel runs are turned off.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using MinecraftConnectTool;
using MinecraftConnectTool.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MinecraftConnectTool.Tests.TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftConnectTool.Tests;

/// <summary>The headless app, a settings folder of the tests' own, and waiting on the UI thread.</summary>
public static class TestEnvironment
{
    public static string RepoRoot { get; } = FindRepoRoot();

    public static string CoreStandIn => Path.Combine(RepoRoot, "stubs", "p2p-core");

    [ModuleInitializer]
    internal static void UseOwnSettingsFolder()
    {
        // Named by process ID so concurrent test runs get separate folders; settings paths derived
        // from XDG_CONFIG_HOME fall inside it.
        string folder = Path.Combine(Path.GetTempPath(), "mct-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Starts from a settings file that holds only these settings.</summary>
    public static void ResetSettings(params (string Key, object Value)[] settings)
    {
        if (File.Exists(SettingsService.FilePath)) File.Delete(SettingsService.FilePath);
        foreach (var (key, value) in settings) SettingsService.Set(key, value);
    }

    /// <summary>Runs the UI thread's jobs until the condition holds; fails after ten seconds.</summary>
    public static void WaitUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        // Jobs run once before the first check, so a condition met by pending work passes without
        // sleeping; after that it polls every 20 ms.
        Dispatcher.UIThread.RunJobs();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out waiting");
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("repository root");
    }
}
