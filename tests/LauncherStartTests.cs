/*
 * Runs the launcher as its own mono process from a throwaway game folder and judges it only by
 * what it leaves behind: the arguments file that the copied IFighter.exe is expected to write, the
 * launcher log, and how long the launcher stays open. It shares the "Update mutex" collection with
 * the updater tests, so none of them run at the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IFighter.Launcher.Tests
{
    // 플레이어처럼 게임 폴더에서 런처를 mono로 띄운다. 화면은 테스트의 DISPLAY를 쓴다.
    [Collection("Update mutex")]
    public class LauncherStartTests : IDisposable
    {
        private readonly string _app = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public LauncherStartTests()
        {
            foreach (string exe in new[] { "IFighterLauncher.exe", "IFighter.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), Path.Combine(_app, exe));
            File.WriteAllText(Path.Combine(_app, "version.txt"), "1.0\n");
        }

        public void Dispose()
        {
            Directory.Delete(_app, true);
        }

        private TimeSpan RunLauncher(string link)
        {
            var watch = Stopwatch.StartNew();
            using (Process p = Process.Start(new ProcessStartInfo("mono", "IFighterLauncher.exe \"" + link + "\"")
            {
                WorkingDirectory = _app,
                UseShellExecute = false,
            }))
            {
                if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("런처가 스스로 끝나지 않았습니다."); }
            }
            return watch.Elapsed;
        }

        [Fact]
        public void GoodLinkStartsTheGameWithTheLink()
        {
            RunLauncher(LaunchUrlTests.Link);
            string args = Path.Combine(_app, "game-args.txt");
            // The launcher can end before the game it started has written its file, so this polls
            // 100 times at 100 ms, about 10 seconds in all.
            for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
            Assert.Equal(new[] { LaunchUrlTests.Link, "-launcher" }, File.ReadAllLines(args));
            Assert.Contains("result: LaunchGame", File.ReadAllText(Path.Combine(_app, "launcher.log")));
        }

        [Fact]
        public void MalformedLinkStartsNoGameAndClosesAfterItsNotice()
        {
            TimeSpan took = RunLauncher("ifighter://start?token=bad&port=7000");
            // 18 seconds rather than 20 leaves some slack for timing; a shorter run means the
            // notice closed too early.
            Assert.True(took >= TimeSpan.FromSeconds(18), "안내가 20초 동안 보이지 않았습니다: " + took);
            // Gives a late-started game two more seconds to write its file before checking that
            // none ran.
            Thread.Sleep(2000);
            Assert.False(File.Exists(Path.Combine(_app, "game-args.txt")));
        }
    }
}
