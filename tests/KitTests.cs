/*
 * Tests for the platform and utility kit: the static Time clock in real and simulated modes,
 * logging set up from the shipped NLog configuration, OS detection and shell commands, file and
 * string helpers, and the Unity and Android path and asset helpers. The Time, Unity and Android
 * tests change static state (the simulation switch, the Unity application paths, the Android
 * application context). Each of these tests therefore sets what it needs first, and Time is put
 * back to real time in a finally block. The OS test assumes a Linux host, and NewFolder gives each
 * test its own empty temporary directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Norvilin.Robobase.Kit;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    public class KitTests
    {
        private static string NewFolder()
        {
            // A fresh GUID name keeps test folders from colliding with each other or with earlier
            // runs.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task J22_TimeWaitsDelaysAndRunsSimulatedTime()
        {
            var watch = Stopwatch.StartNew();
            // WaitAsync returns false when the whole span elapsed and true when the token
            // cancelled it, as the 50 ms token below shows.
            Assert.False(await Time.WaitAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None));
            Assert.InRange(watch.ElapsedMilliseconds, 90, 3000);
            Assert.True(await Time.WaitAsync(TimeSpan.FromSeconds(30), new CancellationTokenSource(50).Token));
            // The busy task waits and then blocks its thread for 600 ms while the main flow waits
            // 300 ms; the main wait must still finish within 290–600 ms, so one caller blocking
            // does not hold up another caller's wait.
            var busy = Task.Run(async () =>
            {
                await Time.WaitAsync(TimeSpan.FromMilliseconds(50), CancellationToken.None);
                Assert.True(Time.WaitAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None).Wait(2000));
                Thread.Sleep(600);
            });
            watch.Restart();
            await Time.WaitAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None);
            Assert.InRange(watch.ElapsedMilliseconds, 290, 600);
            await busy;

            // At speed 2 the simulated clock runs twice as fast as the real one: after 300 real ms
            // it should have moved about 600 ms, within 10 ms of twice the real delta.
            Time.SimulateSpeed = 2;
            Time.UseSimulateTime = true;
            try
            {
                var simulated = Time.GetTimeInMilliSeconds();
                var real = Time.GetRealTimeInMilliSeconds();
                await Task.Delay(300);
                var expected = 2 * (Time.GetRealTimeInMilliSeconds() - real);
                Assert.InRange(Time.GetTimeInMilliSeconds() - simulated, expected - 10, expected + 10);
                watch.Restart();
                // A simulated 600 ms delay at speed 2 takes about 300 real ms, hence the 250–590
                // range.
                await Time.Delay(TimeSpan.FromMilliseconds(600));
                Assert.InRange(watch.ElapsedMilliseconds, 250, 590);
                // Speed 0 freezes simulated time, so both delays stay pending for 1.3 s and
                // complete only once the speed goes back to 1.
                Time.SimulateSpeed = 0;
                var paused = Task.WhenAll(Time.Delay(TimeSpan.FromMilliseconds(100)), Time.HighPrecisionDelay(new Stopwatch(), TimeSpan.FromMilliseconds(100)));
                Assert.False(paused.Wait(1300));
                Time.SimulateSpeed = 1;
                Assert.True(paused.Wait(3000));
            }
            finally
            {
                // Time is static and shared by all tests, so simulation is turned off even when an
                // assertion fails.
                Time.UseSimulateTime = false;
            }
            Time.HighPrecisionRealTimeDelay(watch, TimeSpan.FromMilliseconds(5));
            Assert.True(watch.ElapsedMilliseconds >= 5);
        }

        [Fact]
        public void J23_LoggingIsSetUpFromTheShippedConfig()
        {
            // The config has to be present under the app data folder for logging to be configured
            // at all.
            Assert.True(File.Exists(Kits.GetAppDataFullPath(Path.Combine("config", "NLog.config"))));
            // A fresh marker makes the lines written by this run identifiable in a log file that
            // may hold earlier runs.
            var marker = Guid.NewGuid().ToString();
            TestKit.Logger.Info("info " + marker);
            // The object cast picks the object overload of Error; the expected line shows a
            // ComponentLogger writes under the wrapped logger's name, Mine.
            new ComponentLogger(LogManager.GetLogger("Mine")).Error((object)("error " + marker));
            // The expected line shows Doubler's logger writes under the Norvilin.Robobase.TestKit
            // name, the same as TestKit.Logger.
            new Doubler().Logger.Warn("warn " + marker);
            // Flushing first makes buffered lines reach the file before it is read.
            LogManager.Flush();
            string log;
            // FileShare.ReadWrite allows opening the file while the logger still holds it open for
            // writing.
            using (var stream = new FileStream(Path.Combine(Kits.GetAppDataFullPath("Logs"), "robobase.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("INFO Norvilin.Robobase.TestKit info " + marker, log);
            Assert.Contains("ERROR Mine error " + marker, log);
            Assert.Contains("WARN Norvilin.Robobase.TestKit warn " + marker, log);
        }

        [Fact]
        public void J24_OsFileAndNetworkHelpers()
        {
            Assert.True(OSKit.IsUnix && OSKit.IsLinux);
            Assert.False(OSKit.IsWindows || OSKit.IsAndroid);
            // The expected Debian flag is taken from the ID line of /etc/os-release.
            var id = File.ReadAllLines("/etc/os-release").First(x => x.StartsWith("ID="));
            Assert.Equal(id.Contains("debian"), OSKit.IsDebian);
            Assert.NotEqual("Unknown", OSKit.GetOSName());
            Assert.Equal("hi", OSKit.ExecuteCommand("echo", "hi"));
            // An unknown command yields an empty string rather than an exception.
            Assert.Equal(string.Empty, OSKit.ExecuteCommand("no-such-command", ""));

            var root = NewFolder();
            var deep = Path.Combine(root, "a", "b", "c");
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(root, "a", "marker.txt"), "");
            // The search starts in a/b/c and walks up through the parent folders until
            // a/marker.txt is found.
            Assert.Equal(new[] { Path.Combine(root, "a", "marker.txt") }, Kits.ReverseFindFile(deep, "marker.txt"));
            Assert.Equal(new[] { Path.Combine(root, "a", "b") }, Kits.ReverseFindDir(deep, "b"));
            Assert.False(Kits.IsProtectedDirectory(root));
            Assert.True(Kits.IsProtectedDirectory("/usr"));
            // A trailing slash must not change the protected check.
            Assert.True(Kits.IsProtectedDirectory("/usr/"));
            Assert.True(Kits.IsProtectedDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            Assert.True(Kits.SafeRemoveDir(root));
            Assert.False(Directory.Exists(root));
            // Removing an already removed folder returns false.
            Assert.False(Kits.SafeRemoveDir(root));

            Assert.Equal("abc  ", Kits.TruncateAndPadString("abc", 5));
            // The 26-letter string is cut to width 10 as its first 3 letters, three dots and its
            // last 4 letters: 3 + 3 + 4 = 10.
            Assert.Equal("abc...wxyz", Kits.TruncateAndPadString("abcdefghijklmnopqrstuvwxyz", 10));
            // At width 4 the string is cut plainly, with no dots.
            Assert.Equal("abcd", Kits.TruncateAndPadString("abcdefgh", 4));
            // Spaces go between the two parts to fill width 6; when the width of 3 is less than
            // the 4 letters, they are joined unpadded.
            Assert.Equal("ab  cd", Kits.ConcatenateAndAlignStrings("ab", "cd", 6));
            Assert.Equal("abcd", Kits.ConcatenateAndAlignStrings("ab", "cd", 3));
            Assert.Equal(Path.Combine(Kits.GetNorvilinDataPath(), "x"), Kits.GetAppDataFullPath("x"));
            Assert.Equal(Path.GetDirectoryName(typeof(Kits).Assembly.Location), Kits.GetCallerAssemblyPath());
            Assert.NotEmpty(Network.GetAllAvaliableIPAddress());

            var array = Enumerable.Range(0, 50).ToArray();
            // Shuffling keeps the same 50 elements, which sorting shows.
            array.Shuffle();
            Assert.Equal(Enumerable.Range(0, 50), array.OrderBy(x => x));
            var list = array.ToList();
            list.Shuffle();
            Assert.Equal(Enumerable.Range(0, 50), list.OrderBy(x => x));
        }

        [Fact]
        public void J25_UnityKitInsideUnity()
        {
            var root = NewFolder();
            var streaming = Path.Combine(root, "StreamingAssets");
            // Setting these Application paths makes UnityKit detect Unity and report the same
            // paths back.
            UnityEngine.Application.dataPath = root;
            UnityEngine.Application.streamingAssetsPath = streaming;
            UnityEngine.Application.persistentDataPath = Path.Combine(root, "persistent");
            Directory.CreateDirectory(Path.Combine(streaming, "config"));
            File.WriteAllText(Path.Combine(streaming, "config", "x.txt"), "x");

            Assert.True(UnityKit.IsUnity);
            Assert.False(UnityKit.IsUnityAndroid);
            Assert.Equal(root, UnityKit.AppDataPath);
            Assert.Equal(streaming, UnityKit.StreamingAssetsPath);
            Assert.Equal(Path.Combine(root, "persistent"), UnityKit.PersistentDataPath);
            // Copies config/x.txt from the streaming assets to the persistent path and returns
            // both full paths; a missing asset gives false.
            Assert.True(UnityKit.CopyStreamingAssetToPersistentPath("config/x.txt", out var source, out var dest));
            Assert.Equal(Path.Combine(streaming, "config/x.txt"), source);
            Assert.Equal("x", File.ReadAllText(dest));
            Assert.False(UnityKit.CopyStreamingAssetToPersistentPath("config/missing.txt", out _, out _));
        }

        [Fact]
        public void J26_AndroidKitInsideAnAndroidApp()
        {
            var root = NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "assets", "config", "sub"));
            File.WriteAllText(Path.Combine(root, "assets", "config", "NLog.config"), "<nlog/>");
            File.WriteAllText(Path.Combine(root, "assets", "config", "sub", "a.txt"), "a");
            // The context supplies the package name and install folder that the kit derives its
            // paths from: base.apk in the root and persistent data under external/files.
            Android.App.Application.Context = new Android.Content.Context("com.norvilin.demo", root);

            Assert.Equal("com.norvilin.demo", AndroidKit.PackageName);
            Assert.Equal(Path.Combine(root, "base.apk"), AndroidKit.ApkInstallPath);
            Assert.Equal(root, AndroidKit.ApkInstallDir);
            var persistent = Path.Combine(root, "external", "files");
            Assert.Equal(persistent, AndroidKit.PersistentDataPath);

            Directory.CreateDirectory(Path.Combine(persistent, "config"));
            File.WriteAllText(Path.Combine(persistent, "config", "NLog.config"), "mine");
            // With overwrite false the existing NLog.config keeps its local content while the
            // missing sub/a.txt is still copied; the default call below then overwrites it with
            // the asset.
            AndroidKit.CopyApkAssetToPersistentPath("config", "config", false);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(persistent, "config", "NLog.config")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(persistent, "config", "sub", "a.txt")));
            AndroidKit.CopyApkAssetToPersistentPath("config", "config");
            Assert.Equal("<nlog/>", File.ReadAllText(Path.Combine(persistent, "config", "NLog.config")));
            using (var reader = new StreamReader(AndroidKit.OpenAsset("config/sub/a.txt")))
            {
                Assert.Equal("a", reader.ReadToEnd());
            }

            var output = new StringWriter();
            var console = Console.Out;
            // PrintDebugInfo writes to the console, so its output is captured and the original
            // writer is restored in finally.
            Console.SetOut(output);
            try
            {
                AndroidKit.PrintDebugInfo();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("PackageName:com.norvilin.demo", output.ToString());
            // The asset path is a jar URL pointing into the APK's assets folder.
            Assert.Contains($"ApkAssertsPath:jar:file://{root}/base.apk!/assets/", output.ToString());
        }
    }
}
