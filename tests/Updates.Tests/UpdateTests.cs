/*
 * Tests the update pipeline end to end against a LoopbackFeed. Each test signs a manifest for a
 * tiny shell-script package with an ECDSA P-256 key made for that test instance. It then runs an
 * AppUpdateCoordinator that keeps its downloads and install scripts in a temp folder. The tests
 * vary the trusted keys or the served bytes and check the resulting UpdateState or file contents.
 * Two table-driven tests cover version comparison and install plan choice, and Dispose deletes the
 * temp folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using DesktopClient.Updates;
using DesktopClient.Updates.Install;

namespace Updates.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string FeedPath = "/api/desktop/update/linux-x64";
    private static readonly byte[] Package = "#!/bin/sh\nexit 0\n"u8.ToArray();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and key, and
    /// the folder is removed in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("updates-").FullName;
    /// <summary>
    /// Feed signs with this private key, and tests that should succeed trust its public half
    /// through ManifestSignature.PublicKeyOf.
    /// </summary>
    private readonly string _pem = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem();

    private string AppImage => Path.Combine(_folder, "SyveVo.AppImage");

    /// <summary>A feed whose manifest for Package, version 2.0.0, is signed with the test's own key.</summary>
    private LoopbackFeed Feed(byte[] served)
    {
        // The digest and length always describe Package, not the served bytes, so a test can serve
        // bytes the signed manifest does not vouch for.
        var manifest = new UpdateManifest(UpdateManifest.CurrentFormat, UpdateManifest.ProductName, "2.0.0",
            UpdatePlatform.LinuxX64, "SyveVo-2.0.0.AppImage", Convert.ToHexStringLower(SHA256.HashData(Package)),
            Package.Length, DateTimeOffset.UtcNow);
        var bytes = manifest.ToBytes();
        // The response is JSON holding the exact manifest bytes in base64 and a signature computed
        // over those same bytes.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest = Convert.ToBase64String(bytes),
            signature = ManifestSignature.Sign(bytes, _pem),
        });
        // The feed serves only the manifest path and the package download path, and any other path
        // gets a 404.
        return new LoopbackFeed(new() { [FeedPath] = body, ["/downloads/SyveVo-2.0.0.AppImage"] = served });
    }

    private AppUpdateCoordinator Coordinator(LoopbackFeed feed, IReadOnlyList<string> trustedKeys, int processId = 0)
    {
        var http = new HttpClient();
        // Running version 1.0.0 is below the manifest's 2.0.0, so the update counts as newer. The
        // planner sees the AppImage as writable, which per the planner rows gives an in-place
        // replacement. A FirstCheckDelay of zero makes Start check at once.
        var options = new AppUpdateOptions(UpdatePlatform.LinuxX64, "1.0.0", () => true,
            () => InstallPlanner.Plan(new InstallContext(UpdatePlatform.LinuxX64, null, AppImage, [], _ => true)),
            processId) { FirstCheckDelay = TimeSpan.Zero };
        return new AppUpdateCoordinator(
            new UpdateFeedClient(http, feed.Address, trustedKeys),
            new VerifiedDownload(http, Path.Combine(_folder, "downloads")),
            new UpdateInstaller(new SystemProcessLauncher(), Path.Combine(_folder, "install"), _ => new NoReadySignal()),
            options, TimeProvider.System);
    }

    [Fact]
    public async Task ManifestNotSignedByTheTrustedKeysIsRefused()
    {
        using var feed = Feed(Package);
        // The published keys do not include the freshly generated test key, so the manifest is
        // refused and nothing beyond the feed path is requested.
        using var coordinator = Coordinator(feed, TrustedUpdateKeys.Published);

        await coordinator.CheckNowAsync();

        var failed = Assert.IsType<UpdateState.Failed>(coordinator.State);
        Assert.Equal("the manifest is not signed by a trusted key", failed.Reason);
        Assert.Equal([FeedPath], feed.Requests);
    }

    [Fact]
    public async Task SignedUpdateIsDownloadedAndInstalledOverTheAppImage()
    {
        using var feed = Feed(Package);
        File.WriteAllText(AppImage, "old");
        // Starts a process that exits at once, giving a process id that has already ended for the
        // install script to wait on.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        using var coordinator = Coordinator(feed, [ManifestSignature.PublicKeyOf(_pem)], exited.Id);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raised StateChanged.
        var settled = new TaskCompletionSource<UpdateState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This is subscribed before Start so that a fast Ready or Failed is not missed, and
        // TrySetResult ignores later states.
        coordinator.StateChanged += s => { if (s is UpdateState.Ready or UpdateState.Failed) settled.TrySetResult(s); };

        coordinator.Start();
        Assert.IsType<UpdateState.Ready>(await settled.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.IsType<InstallStart.QuitNow>(await coordinator.InstallAsync());

        // The script waits for the (already ended) process, then swaps the AppImage in.
        for (var i = 0; i < 100 && File.ReadAllText(AppImage) == "old"; i++)
            await Task.Delay(100);
        // This is reached once the file changes or after about 10 seconds of polling (100 × 100
        // ms), and the file must then equal Package byte for byte.
        Assert.Equal(Package, File.ReadAllBytes(AppImage));
    }

    [Fact]
    public async Task PackageThatDoesNotMatchTheSignedDigestFails()
    {
        // The clone leaves the shared static Package unchanged. Flipping the low bit of the
        // second-to-last byte turns '0' (0x30) into '1' (0x31), so the length still matches and
        // only the digest differs.
        var tampered = (byte[])Package.Clone();
        tampered[^2] ^= 1;
        using var feed = Feed(tampered);
        using var coordinator = Coordinator(feed, [ManifestSignature.PublicKeyOf(_pem)]);

        await coordinator.CheckNowAsync();

        var failed = Assert.IsType<UpdateState.Failed>(coordinator.State);
        Assert.Contains("does not match the signed digest", failed.Reason);
        // Directory.GetFiles throws if the folder is missing, so this also requires the downloads
        // folder to exist, just empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "downloads")));
    }

    /// <summary>
    /// Components compare numerically, so 1.2.10 beats 1.2.9. Four-part, two-part and pre-release
    /// candidates are never newer here, even when their numbers are higher.
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]
    [InlineData("2.0.0", "1.99.99", true)]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("1.2.2", "1.2.3", false)]
    [InlineData("1.2.4.1", "1.2.3", false)]
    [InlineData("1.3", "1.2.3", false)]
    [InlineData("1.3.0-beta", "1.2.3", false)]
    public void OnlyAStrictlyGreaterReleaseVersionIsNewer(string candidate, string running, bool newer)
        => Assert.Equal(newer, ReleaseVersion.IsNewer(candidate, running));

    /// <summary>
    /// In-place plans need the right location and write access. A writable AppImage gives
    /// AppImageReplace, but /opt without write access gives HandOver. An app under /Applications
    /// gives MacBundleSwap, but under /Volumes gives HandOver. A Windows executable under
    /// C:\Program Files gives WindowsInstaller, but the sibling "Program Files2" does not match.
    /// linux-arm64 gives HandOver.
    /// </summary>
    [Theory]
    [InlineData("linux-x64", null, "/home/u/Apps/SyveVo.AppImage", true, "AppImageReplace")]
    [InlineData("linux-x64", null, "/opt/SyveVo.AppImage", false, "HandOver")]
    [InlineData("linux-x64", "/usr/bin/syvevo", null, true, "HandOver")]
    [InlineData("macos-arm64", "/Applications/SyveVo.app/Contents/MacOS/SyveVo", null, true, "MacBundleSwap")]
    [InlineData("macos-arm64", "/Volumes/SyveVo/SyveVo.app/Contents/MacOS/SyveVo", null, true, "HandOver")]
    [InlineData("windows-x64", @"C:\Program Files\SyveVo\SyveVo.exe", null, true, "WindowsInstaller")]
    [InlineData("windows-x64", @"C:\Program Files2\SyveVo.exe", null, true, "HandOver")]
    [InlineData("linux-arm64", "/usr/bin/syvevo", null, true, "HandOver")]
    public void PlannerChoosesThePlanFromWhereTheAppRuns(
        string platform, string? processPath, string? appImage, bool writable, string plan)
    {
        // There is one install root, C:\Program Files, and the writability check gives the same
        // answer for every path.
        var context = new InstallContext(platform, processPath, appImage, [@"C:\Program Files"], _ => writable);
        // The plan is compared by type name so the InlineData rows can hold plain strings.
        Assert.Equal(plan, InstallPlanner.Plan(context).GetType().Name);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
