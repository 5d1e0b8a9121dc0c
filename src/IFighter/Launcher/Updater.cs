/*
 * Checks a remote manifest, downloads a hashed file list and the blobs for any game files that
 * differ on disk, and installs them into the game folder before deciding whether to launch. Run
 * takes a per-session named mutex and hands off to RunLocked, which reads the installed version,
 * fetches the manifest, checks its URL and signature, and calls Install. Install verifies the
 * list, stages missing blobs under a work folder, waits for the game to close and passes
 * everything to PatchApplier.Apply. Ready then turns the state into a launch, a notice or a
 * failure, using a stopwatch started at construction. The Status, Progress and Log callbacks are
 * the only way results reach the caller before Run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using RenteRix.Shared.Net;

namespace IFighter.Launcher
{
    public sealed class Updater
    {
        /// <summary>
        /// Default for the Manifest field; FetchManifest appends a t= timestamp query to it.
        /// </summary>
        public const string ManifestUrl = "https://game.example/download/patch.json";
        public const string HomeUrl = "https://game.example/";
        /// <summary>
        /// Ready returns LaunchGame only while fewer than this many seconds have passed since the
        /// Updater was constructed.
        /// </summary>
        public const int TokenUsableSeconds = 90;

        /// <summary>
        /// May be replaced before Run, but FetchManifest still rejects it unless
        /// PatchManifest.IsTrustedUrl accepts it with the current AllowLocal.
        /// </summary>
        public string Manifest = ManifestUrl;
        /// <summary>
        /// When false, RunLocked skips the HasValidSignature check.
        /// </summary>
        public bool RequireSignature = true;

        /// <summary>
        /// Callbacks default to no-ops so the code can call them without null checks.
        /// </summary>
        public Action<string> Status = _ => { };
        /// <summary>
        /// Called as (done, total) in bytes; Progress(0, 0) is sent before the version check and
        /// again after downloading finishes.
        /// </summary>
        public Action<long, long> Progress = (_, __) => { };
        public Action<string> Log = _ => { };

        /// <summary>
        /// Starts when the Updater is constructed, not when Run is called, so time before Run also
        /// counts toward TokenUsableSeconds.
        /// </summary>
        private readonly Stopwatch _sinceStart = Stopwatch.StartNew();
        public string AppDir;      // 런처가 있는 폴더 = 게임 폴더
        public bool AllowLocal;
        /// <summary>
        /// Only tested for null: when null, Ready returns a Notice telling the user to start from
        /// the homepage instead of launching.
        /// </summary>
        public string LaunchUrl;

        public UpdateResult Run(CancellationToken cancel)
        {
            // The Local\ prefix scopes the mutex to the current login session, so two launchers
            // there cannot patch the same folder at once.
            using (Mutex mutex = new Mutex(false, @"Local\IFighterLauncher.Update"))
            {
                bool owned;
                try
                {
                    // A zero timeout never blocks; it returns false straight away if another
                    // process holds the mutex.
                    owned = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous holder exited without releasing it;
                    // this thread still gains ownership, so it continues.
                    owned = true;
                }
                if (!owned)
                {
                    return new UpdateResult { Outcome = Outcome.AlreadyRunning };
                }
                // Only cancellation and the listed I/O, data and web exceptions become a Failed
                // result; any other exception propagates after the mutex is released.
                try
                {
                    return RunLocked(cancel);
                }
                catch (OperationCanceledException)
                {
                    return Fail("취소했습니다.");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is InvalidDataException || ex is WebException)
                {
                    Log("error: " + ex);
                    return Fail("패치를 설치하지 못했습니다.\n(" + ex.Message + ")");
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private UpdateResult RunLocked(CancellationToken cancel)
        {
            // Runs before the version is read so that half-applied leftovers from an interrupted
            // patch do not affect the checks below.
            PatchApplier.CleanLeftovers(AppDir);   // 한 번도 완주하지 못한 패치의 흔적을 비운다

            string installed = PatchApplier.ReadVersion(AppDir);
            bool hasGame = File.Exists(Path.Combine(AppDir, PatchApplier.GameExe));
            Log("installed version: '" + installed + "', game present: " + hasGame);

            Status("버전을 확인하는 중...");
            Progress(0, 0);
            PatchManifest manifest = FetchManifest();
            if (manifest == null)
            {
                if (hasGame) return Ready(patched: false);   // 서버가 잠깐 멈춰도 설치된 게임은 실행한다
                return Fail("패치 정보를 받지 못했습니다.\n인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
            }
            Log("site version: " + manifest.Version);

            // An installed game that is not older than the manifest version launches without
            // downloading anything.
            if (hasGame && !manifest.IsNewerThan(installed))
                return Ready(patched: false);

            // Checked before any download so every later request goes to the URL this test
            // accepted.
            if (!PatchManifest.IsTrustedUrl(manifest.Url, AllowLocal))
                return Fail("패치 주소가 올바르지 않습니다.");
            if (RequireSignature && !manifest.HasValidSignature(PatchManifest.FilesPurpose))
                return Fail("패치 정보의 서명이 올바르지 않습니다.");

            string error = Install(manifest, cancel);
            if (error != null)
                return Fail(error);
            return Ready(patched: true);
        }

        /// <summary>
        /// Returns null on success or a user-facing message; cancellation and I/O failures escape
        /// as exceptions for Run to handle.
        /// </summary>
        private string Install(PatchManifest m, CancellationToken cancel)
        {
            // The file list must fit under MaxListBytes (2 MiB = 2,097,152 bytes), which also keeps
            // the (int) cast in the next call from overflowing.
            if (m.Size > PatchApplier.MaxListBytes)
                return "패치 정보가 올바르지 않습니다.";

            byte[] fileBytes = FetchBytes(m.Url, (int)m.Size);
            // The list must arrive in full, be exactly m.Size bytes and match m.Sha256; FetchBytes
            // yields null when the body is longer than the limit.
            if (fileBytes == null || fileBytes.Length != m.Size || PatchApplier.Sha256Hex(fileBytes) != m.Sha256)
                return "패치 정보를 받지 못했습니다.\n다시 시도해 주세요.";

            string listText = new UTF8Encoding(false).GetString(fileBytes);
            if (!PatchApplier.TryParseList(listText, out List<PatchFile> files))
                return "패치 정보가 올바르지 않습니다.";
            PatchFile exeEntry = Find(files, PatchApplier.GameExe);
            PatchFile verEntry = Find(files, PatchApplier.VersionFile);
            // Binds the list to the manifest: for version "1.2" the version-file entry must hash
            // the four ASCII bytes "1.2\n".
            if (exeEntry == null || verEntry == null || verEntry.Sha256 != PatchApplier.Sha256Hex(Encoding.ASCII.GetBytes(m.Version + "\n")))
                return "패치 정보가 올바르지 않습니다.";

            Status("파일을 확인하는 중...");
            // Verification progress is weighted by file size, so one large file moves the bar more
            // than many small ones.
            long totalBytes = 0;
            foreach (PatchFile f in files) totalBytes += f.Size;
            long checkedBytes = 0;
            List<PatchFile> missing = new List<PatchFile>();
            foreach (PatchFile f in files)
            {
                cancel.ThrowIfCancellationRequested();
                if (!PatchApplier.Matches(AppDir, f))
                    missing.Add(f);
                checkedBytes += f.Size;
                Progress(checkedBytes, totalBytes);
            }
            long packedTotal = 0, bytesNeeded = 0;
            // packedTotal drives download progress, while bytesNeeded (unpacked sizes) feeds the
            // disk space check.
            foreach (PatchFile f in missing) { packedTotal += f.PackedSize; bytesNeeded += f.Size; }
            Log("files to get: " + missing.Count + " of " + files.Count
                + " (" + (packedTotal / 1024) + " KB to download)");

            string work = Path.Combine(AppDir, PatchApplier.WorkDir);
            string stage = Path.Combine(work, "stage");
            Directory.CreateDirectory(stage);

            // 이번 패치에 쓰이는 조각 이외에는 지운다
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any staged file whose name is not the hash of a missing file is deleted, so blobs
            // left by another patch are cleared while matching ones can be reused below.
            foreach (PatchFile f in missing) keep.Add(f.Sha256);
            foreach (string stale in Directory.GetFiles(stage))
                if (!keep.Contains(Path.GetFileName(stale)))
                    PatchApplier.TryDelete(stale);

            try
            {
                // If the drive for AppDir cannot be resolved, the catches below skip the space
                // check instead of failing.
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AppDir)));
                // Adds 64 MiB (67,108,864 bytes) of headroom; for 100 MiB of files the message
                // asks for 164 MB.
                long needed = bytesNeeded + (64L << 20);
                if (drive.AvailableFreeSpace < needed)
                    return "디스크 공간이 부족합니다. (" + (needed >> 20) + " MB 필요)";
            }
            catch (ArgumentException) { }
            catch (IOException) { }

            // Blobs are fetched from a files/ folder next to the file list, for example
            // ".../download/files.txt" becomes ".../download/files/".
            string baseUrl = m.Url.Substring(0, m.Url.LastIndexOf('/') + 1) + "files/";
            long done = 0;
            HashSet<string> fetched = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < missing.Count; i++)
            {
                PatchFile f = missing[i];
                cancel.ThrowIfCancellationRequested();

                // Entries sharing a hash need only one download; later duplicates are counted as
                // done without fetching.
                if (!fetched.Add(f.Sha256))
                {
                    done += f.PackedSize;
                    continue;
                }

                Status("패치 " + m.Version + " 내려받는 중... (" + (i + 1) + "/" + missing.Count + ")");
                string target = PatchApplier.StagedPath(stage, f);
                // A blob already staged and matching the entry is reused, which lets an
                // interrupted run resume without downloading it again.
                if (PatchApplier.FileMatches(target, f))
                {
                    done += f.PackedSize;
                    Progress(done, packedTotal);
                    continue;
                }

                // At most two attempts: the catch filter applies only when attempt is 0, so a
                // second failure propagates to Run.
                for (int attempt = 0; ; attempt++)
                {
                    // Reset on each attempt so a retry restarts progress from done rather than
                    // adding to the failed attempt's count.
                    long got = 0;
                    try
                    {
                        DownloadBlob(baseUrl + PatchApplier.BlobName(f), target, f,
                            n => { got += n; Progress(done + got, packedTotal); }, cancel);
                        break;
                    }
                    catch (Exception ex) when (attempt == 0 && (ex is IOException || ex is InvalidDataException || ex is WebException))
                    {
                        Log("retry " + f.Path + ": " + ex.Message);
                    }
                }
                done += f.PackedSize;
                Progress(done, packedTotal);
            }

            Progress(0, 0);

            int waited = 0;
            // Waits up to 240 × 500 ms = 120 seconds for the game to close before giving up.
            while (PatchApplier.IsGameRunning(AppDir))
            {
                cancel.ThrowIfCancellationRequested();
                if (waited >= 240)
                    return "게임이 실행 중이라 패치하지 못했습니다.\n게임을 닫은 뒤 다시 시도해 주세요.";
                Status("게임이 실행 중입니다. 게임을 닫으면 패치를 이어 갑니다.");
                Thread.Sleep(500);
                waited++;
            }
            Status("패치 " + m.Version + " 설치 중...");
            // The launcher's own executable path goes to Apply along with the full list and the
            // subset to install.
            PatchApplier.Apply(stage, AppDir, files, missing, listText, Process.GetCurrentProcess().MainModule.FileName);
            Log("patched to " + m.Version + " (" + missing.Count + " files)");

            // Errors are ignored because the patch is already applied by this point.
            try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Matches paths case-insensitively and returns the first entry found, or null.
        /// </summary>
        private static PatchFile Find(List<PatchFile> files, string path)
        {
            foreach (PatchFile f in files)
                if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))
                    return f;
            return null;
        }

        private UpdateResult Ready(bool patched)
        {
            // Checked even when nothing was patched, so a missing executable always ends in a
            // failure message.
            if (!File.Exists(Path.Combine(AppDir, PatchApplier.GameExe)))
                return Fail("게임 파일이 없습니다.\n홈페이지에서 설치파일을 다시 받아 설치해 주세요.");

            if (LaunchUrl == null)
                return new UpdateResult
                {
                    Outcome = Outcome.Notice,
                    Patched = patched,
                    Message = (patched ? "패치가 끝났습니다.\n" : "아이파이터는 홈페이지에서 실행합니다.\n")
                        + "홈페이지에 로그인한 뒤 [게임시작]을 눌러 주세요."
                };
            // Once 90 seconds have passed since construction, the user is asked to press start on
            // the homepage again instead of launching.
            if (_sinceStart.Elapsed.TotalSeconds > TokenUsableSeconds)
                return new UpdateResult
                {
                    Outcome = Outcome.Notice,
                    Patched = patched,
                    Message = "패치가 끝났습니다.\n홈페이지에서 [게임시작]을 다시 눌러 주세요."
                };
            return new UpdateResult { Outcome = Outcome.LaunchGame, Patched = patched };
        }

        private static UpdateResult Fail(string message)
        {
            return new UpdateResult { Outcome = Outcome.Failed, Message = message };
        }

        // ---- network ----

        private HttpWebRequest Request(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // With redirects off, a 3xx response reaches the status checks and is rejected, so
            // requests never leave the URL that was checked.
            req.AllowAutoRedirect = false;
            // Timeout bounds getting the response; ReadWriteTimeout bounds each read of the body.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "IFighterLauncher";
            // Leaving decompression off keeps the bytes counted equal to what the server sent,
            // which is what PackedSize is compared to.
            req.AutomaticDecompression = DecompressionMethods.None;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return req;
        }

        private byte[] FetchBytes(string url, int maxBytes)
        {
            try
            {
                using (HttpWebResponse res = (HttpWebResponse)Request(url, 10000).GetResponse())
                {
                    if (res.StatusCode != HttpStatusCode.OK)
                        return null;
                    using (Stream s = res.GetResponseStream())
                    {
                        // One spare byte detects oversize bodies: with maxBytes 16384 the buffer
                        // holds 16385, and a 20000-byte reply fills it, so total exceeds maxBytes
                        // and null is returned.
                        byte[] buf = new byte[maxBytes + 1];
                        int total = 0, n;
                        while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0)
                            total += n;
                        if (total > maxBytes)
                            return null;
                        Array.Resize(ref buf, total);
                        return buf;
                    }
                }
            }
            catch (WebException ex)
            {
                Log("fetch: " + ex.Message);
                return null;
            }
            catch (IOException ex)
            {
                Log("fetch: " + ex.Message);
                return null;
            }
        }

        private PatchManifest FetchManifest()
        {
            if (!PatchManifest.IsTrustedUrl(Manifest, AllowLocal))
                return null;
            // The timestamp query gives each request a distinct URL, alongside the no-cache policy
            // set in Request.
            string url = Manifest + (Manifest.Contains("?") ? "&" : "?") + "t="
                + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Manifest replies larger than 16 KiB are discarded as if the fetch had failed.
            byte[] bytes = FetchBytes(url, 16 * 1024);
            if (bytes == null) return null;
            PatchManifest m;
            return PatchManifest.TryParse(Encoding.UTF8.GetString(bytes), out m) ? m : null;
        }

        /// <summary>
        /// Throws on any bad status or size so Install's retry loop can catch it; the blob is
        /// unpacked straight from the response stream into target.
        /// </summary>
        private void DownloadBlob(string url, string target, PatchFile f, Action<int> onBytes, CancellationToken cancel)
        {
            using (HttpWebResponse res = (HttpWebResponse)Request(url, 15000).GetResponse())
            {
                if (res.StatusCode != HttpStatusCode.OK)
                    throw new WebException("서버 응답 " + (int)res.StatusCode);
                // content-length는 있으면 검사에 쓰고, 실제 바이트 수로도 끊는다
                if (res.ContentLength > 0 && res.ContentLength != f.PackedSize)
                    throw new InvalidDataException("패치 파일의 크기가 다릅니다: " + f.Path);
                using (Stream s = res.GetResponseStream())
                using (CountingStream cs = new CountingStream(s, f.PackedSize, onBytes, cancel))
                    PatchApplier.Unpack(cs, target, f);
            }
        }

        /// <summary>받은 바이트 수를 세고, 목록보다 오래 내보내는 응답을 끊는다.</summary>
        private sealed class CountingStream : Stream
        {
            private readonly Stream _inner;
            private readonly Action<int> _onBytes;
            private readonly CancellationToken _cancel;
            private long _left;

            /// <summary>
            /// limit is the entry's PackedSize and counts down as bytes are read.
            /// </summary>
            public CountingStream(Stream inner, long limit, Action<int> onBytes, CancellationToken cancel)
            {
                _inner = inner;
                _left = limit;
                _onBytes = onBytes;
                _cancel = cancel;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Checking on every read lets a cancel stop a long download between chunks.
                _cancel.ThrowIfCancellationRequested();
                int n = _inner.Read(buffer, offset, count);
                if (n <= 0)
                    return n;
                _left -= n;
                // With PackedSize 1000, reads of 600 and then 500 leave -100 and throw; the
                // overflowing chunk is never reported to _onBytes.
                if (_left < 0)
                    throw new InvalidDataException("받은 파일이 목록보다 큽니다");
                _onBytes(n);
                return n;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }

    /// <summary>
    /// AlreadyRunning is returned when another launcher in the session holds the update mutex.
    /// </summary>
    public enum Outcome { LaunchGame, Notice, Failed, AlreadyRunning }
}
