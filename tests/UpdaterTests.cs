/*
 * Runs Updater.Run end to end against the stub patch server on a free loopback port. The server
 * offers version 1.1 of a small game, and the game folder starts at 1.0 with an old files.txt that
 * lists IFighter.exe and old.dat. Each test checks the outcome, the game folder afterwards and,
 * through the request log the server writes into _requests, what was downloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IFighter.Stubs;
using Xunit;

namespace IFighter.Launcher.Tests
{
    // Updater.Run을 부르는 테스트는 같은 이름의 뮤텍스를 쓰므로 한 묶음에서 차례로 돈다.
    [Collection("Update mutex")]
    public class UpdaterTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string _app;
        private readonly StringWriter _requests = new StringWriter();
        private readonly PatchServer _server;

        public UpdaterTests()
        {
            string site = Directory.CreateDirectory(Path.Combine(_dir, "site", "data")).Parent.FullName;
            File.WriteAllText(Path.Combine(site, "IFighter.exe"), "game 1.1");
            File.WriteAllText(Path.Combine(site, "data", "a.dat"), "new data");
            // The site holds only IFighter.exe and data/a.dat; the stub adds version.txt for 1.1
            // itself.
            _server = new PatchServer(site, "1.1", FreePort(), _requests);

            _app = Directory.CreateDirectory(Path.Combine(_dir, "game")).FullName;
            File.WriteAllText(Path.Combine(_app, "IFighter.exe"), "game 1.0");
            File.WriteAllText(Path.Combine(_app, "old.dat"), "old data");
            // user.txt is not in the old list, so patching must leave it alone.
            File.WriteAllText(Path.Combine(_app, "user.txt"), "mine");
            File.WriteAllText(Path.Combine(_app, "version.txt"), "1.0\n");
            File.WriteAllText(Path.Combine(_app, "files.txt"), PatchApplier.FormatList(new[]
            {
                PatchApplierTests.Entry("IFighter.exe", "game 1.0"),
                PatchApplierTests.Entry("old.dat", "old data"),
            }));
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        private Updater NewUpdater(string manifest)
        {
            return new Updater { AppDir = _app, Manifest = manifest, AllowLocal = true, RequireSignature = false };
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Port 0 lets the system pick an unused port; the listener is stopped so that the
            // caller can bind that port.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void AssertPatched()
        {
            Assert.Equal("game 1.1", File.ReadAllText(Path.Combine(_app, "IFighter.exe")));
            Assert.Equal("new data", File.ReadAllText(Path.Combine(_app, "data", "a.dat")));
            Assert.False(File.Exists(Path.Combine(_app, "old.dat")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(_app, "user.txt")));
            // The installed list must become exactly the server's list, so old.dat drops out
            // together with its file, and no _patch folder may be left behind.
            Assert.Equal(new[] { "IFighter.exe", "data/a.dat", "version.txt" }, PatchApplier.ReadInstalledPaths(_app).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal("1.1\n", File.ReadAllText(Path.Combine(_app, "version.txt")));
            Assert.False(Directory.Exists(Path.Combine(_app, "_patch")));
        }

        [Fact]
        public void OlderInstallIsPatchedAndThenLeftAlone()
        {
            Updater u = NewUpdater(_server.ManifestUrl);
            u.LaunchUrl = LaunchUrlTests.Link;
            UpdateResult r = u.Run(CancellationToken.None);
            Assert.Equal(Outcome.LaunchGame, r.Outcome);
            Assert.True(r.Patched);
            AssertPatched();
            Assert.Contains("/download/files/", _requests.ToString());

            _requests.GetStringBuilder().Clear();
            r = u.Run(CancellationToken.None);
            Assert.Equal(Outcome.LaunchGame, r.Outcome);
            Assert.False(r.Patched);
            // The search string has no trailing slash, so it also rules out files.txt: the second
            // run fetches neither the list nor any piece.
            Assert.DoesNotContain("/download/files", _requests.ToString());
        }

        [Fact]
        public void UnsignedManifestIsRefusedWhileTheSignatureCheckIsOn()
        {
            string[] before = Directory.GetFiles(_app, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
            // RequireSignature keeps its default here, and this test shows that the default
            // rejects the unsigned manifest.
            UpdateResult r = new Updater { AppDir = _app, Manifest = _server.ManifestUrl, AllowLocal = true }.Run(CancellationToken.None);
            Assert.Equal(Outcome.Failed, r.Outcome);
            Assert.Equal("패치 정보의 서명이 올바르지 않습니다.", r.Message);
            // The content of every file, in GetFiles order, must match the snapshot taken before
            // the run.
            Assert.Equal(before, Directory.GetFiles(_app, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray());
        }

        [Fact]
        public void UnreachableServerStartsAnInstalledGameOnly()
        {
            string nowhere = "http://127.0.0.1:" + FreePort() + "/download/patch.json";
            Assert.Equal(Outcome.Notice, NewUpdater(nowhere).Run(CancellationToken.None).Outcome);

            // Without the game exe there is nothing to start, so the same unreachable server now
            // gives Failed instead of Notice.
            File.Delete(Path.Combine(_app, "IFighter.exe"));
            UpdateResult r = NewUpdater(nowhere).Run(CancellationToken.None);
            Assert.Equal(Outcome.Failed, r.Outcome);
            Assert.StartsWith("패치 정보를 받지 못했습니다.\n인터넷 연결", r.Message);
        }

        [Fact]
        public void SecondRunEndsAtOnceWhileTheMutexIsHeld()
        {
            using (var held = new ManualResetEventSlim())
            using (var done = new ManualResetEventSlim())
            {
                // A Mutex must be released by the thread that took it, so a thread of its own
                // takes it, signals held, and waits for done before releasing it.
                var holder = new Thread(() =>
                {
                    using (var m = new Mutex(false, @"Local\IFighterLauncher.Update"))
                    {
                        m.WaitOne();
                        held.Set();
                        done.Wait();
                        m.ReleaseMutex();
                    }
                });
                holder.Start();
                held.Wait();
                try
                {
                    // Run has to return AlreadyRunning without waiting, because the holder only
                    // lets go after this assertion.
                    Assert.Equal(Outcome.AlreadyRunning, NewUpdater(_server.ManifestUrl).Run(CancellationToken.None).Outcome);
                }
                finally
                {
                    done.Set();
                    holder.Join();
                }
            }
        }

        [Fact]
        public async Task PatchWaitsWhileTheGameRuns()
        {
            Updater u = NewUpdater(_server.ManifestUrl);
            using (var waiting = new ManualResetEventSlim())
            {
                u.Status = s => { if (s.StartsWith("게임이 실행 중입니다")) waiting.Set(); };
                Task<UpdateResult> run;
                // While IFighter.exe is held open with FileShare.None, Run must report a running
                // game through Status and keep waiting.
                using (new FileStream(Path.Combine(_app, "IFighter.exe"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    run = Task.Run(() => u.Run(CancellationToken.None));
                    Assert.True(waiting.Wait(TimeSpan.FromSeconds(30)));
                    Assert.False(run.IsCompleted);
                }
                // Once the handle is closed, Run has 30 seconds to finish; if WhenAny returns the
                // delay instead, the test fails.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
                Assert.True((await run).Patched);
            }
            AssertPatched();
        }
    }
}
