/*
 * Tests the app updater against a local Velopack feed, and tests the launch-at-login switch.
 * WriteFeed writes one random package plus a release index listing its size and hashes for each
 * platform channel. Broken mode gives a SHA256 of other bytes so the download check fails.
 * Installed builds the update service as if version 1.0.0 were installed, with its packages folder
 * inside the temporary directory. The autostart test points the config folder at the temporary
 * directory and restores it in a finally block.
 */
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using JallaRel.Services;
using JallaRel.Services.Updates;
using JallaRel.ViewModels;
using Velopack.Locators;

namespace JallaRel.Tests;

public class AppUpdateTests
{
    /// <summary>A local Velopack feed holding one newer release of the app.</summary>
    private static string WriteFeed(TempDir dir, bool brokenPackage = false)
    {
        var feed = Directory.CreateDirectory(dir.File("feed")).FullName;
        var package = "Galrorex-1.1.0-full.nupkg";
        // The content is random; the updater only checks it against the listed size and hashes.
        var bytes = RandomNumberGenerator.GetBytes(256);
        File.WriteAllBytes(Path.Combine(feed, package), bytes);
        var sha1 = Convert.ToHexString(SHA1.HashData(bytes));
        // Broken mode hashes a single byte instead of the package, so only the SHA256 check fails
        // while SHA1 still matches.
        var sha256 = Convert.ToHexString(SHA256.HashData(brokenPackage ? [1] : bytes));
        var json = $$"""
            {"Assets":[{"PackageId":"Galrorex","Version":"1.1.0","Type":"Full","FileName":"{{package}}",
              "SHA1":"{{sha1}}","SHA256":"{{sha256}}","Size":{{bytes.Length}}}]}
            """;
        // The same index is written for every channel, so the test finds a release on any
        // operating system.
        foreach (var channel in new[] { "linux", "win", "osx" })
            File.WriteAllText(Path.Combine(feed, $"releases.{channel}.json"), json);
        return feed;
    }

    private static UpdateService Installed(TempDir dir, string feed)
        => new(feed, new TestVelopackLocator("Galrorex", "1.0.0", Directory.CreateDirectory(dir.File("packages")).FullName));

    [Fact]
    public async Task A_newer_release_in_the_feed_is_downloaded_and_ready_to_apply()
    {
        using var dir = new TempDir();
        var updates = Installed(dir, WriteFeed(dir));
        var states = new List<UpdateState>();
        updates.StateChanged += () => states.Add(updates.State);

        await updates.CheckAsync();

        // StateChanged fires once per step, which gives these three states in order.
        Assert.Equal([UpdateState.Checking, UpdateState.Downloading, UpdateState.ReadyToApply], states);
        Assert.Equal(("1.1.0", true), (updates.AvailableVersion, updates.IsUpdateReady));
        Assert.True(File.Exists(dir.File("packages/Galrorex-1.1.0-full.nupkg")));
    }

    [Fact]
    public async Task A_failed_download_is_an_error_with_its_reason()
    {
        using var dir = new TempDir();
        var updates = Installed(dir, WriteFeed(dir, brokenPackage: true));

        await updates.CheckAsync();

        Assert.Equal(UpdateState.Error, updates.State);
        // The failure detail names the hash that did not match.
        Assert.Contains("SHA256", updates.StatusDetail);
        Assert.False(updates.IsUpdateReady);
    }

    [AvaloniaFact]
    public async Task The_launch_at_login_switch_writes_and_removes_the_autostart_entry()
    {
        using var dir = new TempDir();
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);
        try
        {
            var settings = new SettingsViewModel(new JsonSettingsStore(dir.File("settings.json")));
            await settings.LoadAsync();
            Assert.False(settings.AutoLaunchEnabled);

            settings.AutoLaunchEnabled = true;
            // Turning the switch on writes the entry right away, launching the current executable
            // with --tray.
            var entry = File.ReadAllText(dir.File("autostart/galrorex.desktop"));
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --tray", entry);
            // A fresh view over the same settings file must report the switch as on.
            var restarted = new SettingsViewModel(new JsonSettingsStore(dir.File("settings.json")));
            await restarted.LoadAsync();
            Assert.True(restarted.AutoLaunchEnabled);

            restarted.AutoLaunchEnabled = false;
            Assert.False(File.Exists(dir.File("autostart/galrorex.desktop")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }
}
