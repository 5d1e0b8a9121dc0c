/*
 * Compares a server file list with the local install and applies only the files that differ.
 * TryParseList checks every line of the server list and rejects the whole list on the first bad
 * one. Matches checks whether a file already on disk has the listed size and hash. Unpack
 * decompresses one gzip blob into a target file and checks its size and SHA-256 as it writes.
 * Apply deletes installed files that the new list drops, places the staged files, rewrites
 * files.txt through a ".new" file, and places version.txt last. The running executable is renamed
 * to ".old" instead of being deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace IFighter.Launcher
{
    // 풀 설치가 아닌 증분 패치를 적용하는 엔진.
    //
    // 서버가 files.txt(경로·해시·크기 목록)와 바뀐 파일을 gz로 압축한
    // files/<sha>.bin을 내보낸다. 로컬 files.txt와 대조해
    // 다른 것만 받아 해시로 검증한 뒤, 새 목록에 없는 파일을 정리하고 files.txt를
    // 새로 쓴다.
    public static class PatchApplier
    {
        public const string GameExe = "IFighter.exe";
        public const string LauncherExe = "IFighterLauncher.exe";
        public const string VersionFile = "version.txt";
        public const string ListFile = "files.txt";
        /// <summary>
        /// The whole top-level folder with this name is protected at any depth, so it is never
        /// pruned and never accepted as a patch target.
        /// </summary>
        public const string WorkDir = "_patch";

        // files.txt가 터무니없이 커지지 않도록 전부 메모리에 올리기 전에 자른다.
        public const int MaxEntries = 20000;
        /// <summary>
        /// Used three ways in TryParseList: as the limit for one file's size, for one packed size,
        /// and for the summed sizes of all entries.
        /// </summary>
        public const long MaxUnpackedBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Limits only the local files.txt. If the file is bigger than this, ReadInstalledPaths
        /// returns an empty list and Apply prunes nothing.
        /// </summary>
        public const int MaxListBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Returns an empty string when the file is missing, unreadable or longer than 32
        /// characters, so all of these read as an unknown version.
        /// </summary>
        public static string ReadVersion(string appDir)
        {
            try
            {
                string v = Path.Combine(appDir, VersionFile);
                if (!File.Exists(v)) return "";
                string s = File.ReadAllText(v, Encoding.UTF8).Trim();
                return s.Length <= 32 ? s : "";
            }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        // 서버가 알려 준 상대경로로 파일을 쓰기 전에 한 번 더 막는다.
        // ':' '<>|*?"'와 제어문자, 앞의 공백, 끝의 공백과 점, 빈 구간과 '.' '..'을 거부한다.
        public static bool IsSafeRelativePath(string path)
        {
            // The 240-character limit applies to the relative path alone, before the app directory
            // is prefixed.
            if (string.IsNullOrEmpty(path) || path.Length > 240) return false;
            // Both separators split the path, so "a\..\b" fails the same way as "a/../b". Empty
            // segments catch "/x", "x/" and "a//b".
            string[] segs = path.Replace('\\', '/').Split('/');
            foreach (string seg in segs)
            {
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
                // Win32 path handling trims trailing dots and spaces, so "a." would quietly name
                // the same file as "a".
                if (seg[seg.Length - 1] == '.' || seg[seg.Length - 1] == ' ' || seg[0] == ' ') return false;
                foreach (char c in seg)
                {
                    // Rejecting ':' also blocks drive-qualified paths such as "C:x" and NTFS
                    // stream suffixes.
                    if (c < 0x20 || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|') return false;
                }
                // 장치 이름은 확장자가 붙어도 막힌다. CON.txt도 콘솔로 연다.
                string stem = seg;
                // The stem ends at the first dot, so "NUL.tar.gz" gives the stem "NUL" and is
                // rejected.
                int dot = stem.IndexOf('.');
                if (dot >= 0) stem = stem.Substring(0, dot);
                if (IsDeviceName(stem)) return false;
            }
            return true;
        }

        static bool IsDeviceName(string stem)
        {
            string s = stem.ToUpperInvariant();
            if (s == "CON" || s == "PRN" || s == "AUX" || s == "NUL") return true;
            // For example, "COM1" and "lpt9" match, while "COM10" (length 5) and "COMX" do not.
            if (s.Length == 4 && (s.StartsWith("COM", StringComparison.Ordinal) || s.StartsWith("LPT", StringComparison.Ordinal)))
                return char.IsDigit(s[3]);
            return false;
        }

        // 자동 정리와 패치 대상에서 빼는 파일.
        public static bool IsProtected(string relativePath)
        {
            string p = relativePath.Replace('\\', '/');
            if (string.Equals(p.Split('/')[0], WorkDir, StringComparison.OrdinalIgnoreCase)) return true;
            // The remaining names are protected only at the top level, so "sub/launcher.log" can
            // still be patched or pruned.
            if (p.IndexOf('/') >= 0) return false;
            // This is a prefix test, so any top-level name that starts with "unins" is protected.
            return p.StartsWith("unins", StringComparison.OrdinalIgnoreCase) // unins000.exe…
                || string.Equals(p, ListFile, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "launcher.log", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "ifighter.ico", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsHash(string s)
        {
            // Requires exactly 64 lowercase hex characters. Hex produces that form, so plain
            // string equality with a computed hash works.
            if (s.Length != 64) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; // 대문자 16진수는 blobs 파일명과 어긋난다.
            return true;
        }

        // "<sha256> <크기> <받는 바이트수> <상대경로>" 줄을 읽는다.
        // 형식이 하나라도 틀리면 거짓을 돌려준다(서버가 깨진 목록을 내보내면 패치하지 않고 멈춘다).
        public static bool TryParseList(string text, out List<PatchFile> files)
        {
            // files is set before any return, so on false it is non-null and holds the entries
            // accepted before the bad line.
            files = new List<PatchFile>();
            if (string.IsNullOrEmpty(text)) return false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalSize = 0;
            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF, and blank lines are
            // skipped.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                // The split stops at four fields, so a path may contain spaces. For example, "h 10
                // 5 My Dir/a b.txt" keeps "My Dir/a b.txt" as the path.
                string[] p = line.Split(new[] { ' ' }, 4);
                if (p.Length != 4 || !IsHash(p[0])) return false;
                long size, packed;
                // NumberStyles.None rejects signs, whitespace and group separators. The size may
                // be 0 for an empty file, but the packed size must be at least 1.
                if (!long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size > MaxUnpackedBytes) return false;
                if (!long.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out packed) || packed <= 0 || packed > MaxUnpackedBytes) return false;
                string rel = p[3].Replace('\\', '/');
                if (!IsSafeRelativePath(rel)) return false;
                if (IsProtected(rel)) return false; // 보호 대상은 패치 대상이 될 수 없다(서버가 그랬다면 거부)
                // The set ignores case, so "Data/a.txt" and "data/A.txt" count as duplicates,
                // since they name one file on Windows.
                if (!seen.Add(rel)) return false; // 같은 경로가 두 번 나오면 적용 순서가 애매해진다.
                totalSize += size;
                // The count is checked before Add, so entries 1 to 20000 are accepted and the
                // 20001st fails the list. The total check fails the entry that pushes the sum past
                // the cap.
                if (files.Count >= MaxEntries || totalSize > MaxUnpackedBytes) return false;
                files.Add(new PatchFile { Sha256 = p[0], Size = size, PackedSize = packed, Path = rel });
            }
            // A text made only of blank lines yields no entries and is rejected.
            return files.Count > 0;
        }

        /// <summary>
        /// Writes the same four-field layout that TryParseList reads, with LF endings and a
        /// trailing newline, so the output parses back.
        /// </summary>
        public static string FormatList(IEnumerable<PatchFile> files)
        {
            var sb = new StringBuilder();
            foreach (PatchFile f in files)
                sb.Append(f.Sha256).Append(' ')
                  .Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(f.PackedSize.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(f.Path).Append('\n');
            return sb.ToString();
        }

        // 로컬 설치가 이미 깔아 둔 파일 목록. 없거나 너무 크면 비어 있는 목록을 돌려준다.
        public static List<string> ReadInstalledPaths(string appDir)
        {
            var paths = new List<string>();
            try
            {
                string p = Path.Combine(appDir, ListFile);
                // A missing or oversized list gives an empty result, so Apply then treats nothing
                // as stale.
                if (!File.Exists(p) || new FileInfo(p).Length > MaxListBytes) return paths;
                foreach (string raw in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string[] c = raw.TrimEnd('\r').Split(new[] { ' ' }, 4);
                    // Bad lines are skipped here, unlike in TryParseList. Sizes are not checked,
                    // because only the paths are used.
                    if (c.Length != 4 || !IsHash(c[0])) continue;
                    string rel = c[3].Replace('\\', '/');
                    // Unsafe and protected paths never enter the result, so Apply can never delete
                    // them.
                    if (IsSafeRelativePath(rel) && !IsProtected(rel)) paths.Add(rel);
                    if (paths.Count >= MaxEntries) break;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return paths;
        }

        public static string Sha256Hex(Stream stream)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream));
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" gives lowercase two-digit hex, the form IsHash requires.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        static string Full(string dir, string relative)
        {
            return Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        // 크기와 해시가 모두 맞아야 다시 받지 않는다.
        // 크기를 먼저 본다(해시는 전부 읽어야 하므로).
        public static bool Matches(string appDir, PatchFile f)
        {
            return FileMatches(Full(appDir, f.Path), f);
        }

        public static bool FileMatches(string file, PatchFile f)
        {
            try
            {
                var fi = new FileInfo(file);
                // A missing file or a wrong length fails before the more costly full read for the
                // hash.
                if (!fi.Exists || fi.Length != f.Size) return false;
                // A file that cannot be opened counts as a mismatch, so the entry is downloaded
                // again instead of throwing.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    return Sha256Hex(fs) == f.Sha256;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static string BlobName(PatchFile f) { return f.Sha256 + ".bin"; }

        // gz를 풀어 대상에 쓰고, 크기와 해시가 목록과 다르면 대상을 지우고 예외를 낸다.
        public static void Unpack(Stream packed, string target, PatchFile f)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            bool complete = false;
            try
            {
                using (var sha = SHA256.Create())
                {
                    // leaveOpen is true, so the caller's packed stream stays open after
                    // decompression.
                    using (var gz = new GZipStream(packed, CompressionMode.Decompress, true))
                    using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                    {
                        byte[] buf = new byte[81920];
                        // left counts the bytes still expected. With Size 100000, reads of 81920
                        // and 18080 leave 0. One extra byte would make it -1 and throw before that
                        // byte is written.
                        long left = f.Size;
                        int n;
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            left -= n;
                            if (left < 0) throw new InvalidDataException("받은 파일이 목록보다 큽니다: " + f.Path);
                            sha.TransformBlock(buf, 0, n, null, 0);
                            fs.Write(buf, 0, n);
                        }
                        if (left != 0) throw new InvalidDataException("받은 파일이 목록보다 작습니다: " + f.Path);
                    }
                    // Runs after the file stream is closed. Every chunk was already hashed in the
                    // same order it was written.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (Hex(sha.Hash) != f.Sha256) throw new InvalidDataException("받은 파일이 손상되었습니다: " + f.Path);
                }
                complete = true;
            }
            finally
            {
                // On any exception, including the size and hash checks above, the partial target
                // is deleted and the exception still propagates.
                if (!complete) TryDelete(target);
            }
        }

        // 게임 실행 파일과 DLL 중 하나라도 배타적으로 열 수 없으면 실행 중으로 본다.
        public static bool IsGameRunning(string appDir)
        {
            // Files that are missing are skipped, so an install without any of them reads as not
            // running.
            foreach (string name in new[] { GameExe, "GameAssembly.dll", "UnityPlayer.dll" })
            {
                string f = Path.Combine(appDir, name);
                if (!File.Exists(f)) continue;
                try
                {
                    using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (IOException) { return true; }
                catch (UnauthorizedAccessException) { return true; }
            }
            return false;
        }

        public static string StagedPath(string stageDir, PatchFile f)
        {
            // The staged file is named by its hash alone, so entries with equal content share one
            // staged file. This is why Apply counts the uses of each hash.
            return Path.Combine(stageDir, f.Sha256);
        }

        // 받은 파일을 모두 준비 폴더에 쓴 뒤 호출한다.
        // runningExe: 이 프로세스가 실행 중인 경로(자기 자신). 이 파일은 지우지 않고 이름을 바꿔 비킨다.
        // 새 목록에 없는 옛 파일은 지운다.
        public static void Apply(string stageDir, string appDir, IList<PatchFile> all, IList<PatchFile> changed, string listText, string runningExe)
        {
            // Read before files.txt is rewritten below, so this holds the previous install's
            // paths.
            List<string> installed = ReadInstalledPaths(appDir);
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built from all entries, not just the changed ones, so unchanged files are kept.
            foreach (PatchFile f in all) wanted.Add(f.Path);

            // 옛 파일이 새 폴더 자리를 막지 않도록 배치보다 먼저 지운다. 지우지 못한 파일은 무시한다.
            foreach (string rel in installed)
            {
                if (wanted.Contains(rel) || IsProtected(rel)) continue;
                string f = Full(appDir, rel);
                try
                {
                    if (!File.Exists(f)) continue; // 이미 없으면 정리할 것이 없다.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    PruneEmptyDirs(Path.GetDirectoryName(f), appDir);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            // 같은 해시를 쓰는 파일이 여럿이면 마지막 것만 준비 파일을 옮기고 나머지는 복사한다.
            var uses = new Dictionary<string, int>(StringComparer.Ordinal);
            // For example, three changed entries with hash H give uses[H] = 3. The first two
            // placements copy and the third moves.
            foreach (PatchFile f in changed) { int n; uses.TryGetValue(f.Sha256, out n); uses[f.Sha256] = n + 1; }

            PatchFile version = null;
            foreach (PatchFile f in changed)
            {
                // version.txt is held back here and placed only after files.txt is replaced.
                if (string.Equals(f.Path, VersionFile, StringComparison.OrdinalIgnoreCase)) { version = f; continue; }
                Place(stageDir, appDir, f, uses, runningExe);
            }
            string fp = Path.Combine(appDir, ListFile);
            string tmp = fp + ".new";
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, listText, new UTF8Encoding(false));
            // Replace deletes the old files.txt, then moves the temp file into place. If the run
            // stops between the two steps, the ".new" file remains for CleanLeftovers.
            Replace(tmp, fp, null, true);
            // 버전 파일은 모든 파일이 제자리에 온 뒤 쓴다.
            if (version != null) Place(stageDir, appDir, version, uses, runningExe);
        }

        static void Place(string stageDir, string appDir, PatchFile f, Dictionary<string, int> uses, string runningExe)
        {
            // A count of zero means this is the last entry using the staged file, so it can be
            // moved rather than copied.
            int left = uses[f.Sha256] - 1;
            uses[f.Sha256] = left;
            Replace(StagedPath(stageDir, f), Full(appDir, f.Path), runningExe, left == 0);
        }

        // Windows에서는 실행 중인 exe를 이름만 바꿀 수 있다.
        static void Replace(string source, string target, string runningExe, bool move)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // A directory sitting where the file must go is deleted together with its contents.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            if (File.Exists(target))
            {
                // Full paths are compared without regard to case. If the target is the running
                // executable, any existing ".old" is removed and the target is renamed to it.
                if (runningExe != null && string.Equals(Path.GetFullPath(target), Path.GetFullPath(runningExe), StringComparison.OrdinalIgnoreCase))
                {
                    string aside = target + ".old";
                    if (File.Exists(aside)) { File.SetAttributes(aside, FileAttributes.Normal); File.Delete(aside); }
                    File.Move(target, aside);
                }
                else
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
            }
            // A move consumes the staged file, while a copy leaves it for later entries with the
            // same hash.
            if (move) File.Move(source, target);
            else File.Copy(source, target);
        }

        // 하위 폴더가 비게 되면 상위로 올라가며 지운다. 게임 폴더까지 와서 멈춘다.
        static void PruneEmptyDirs(string dir, string appDir)
        {
            // The loop climbs only while the directory lies strictly below appDir, and stops at
            // the first directory that is not empty.
            string root = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar);
            while (!string.IsNullOrEmpty(dir) && Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar).Length > root.Length
                && Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                string d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
                if (Directory.GetFileSystemEntries(d).Length != 0) break;
                Directory.Delete(d);
                dir = Path.GetDirectoryName(d);
            }
        }

        // 자가 갱신이 남긴 것(.old)과 이름 바꿈 중에 끊긴 .new.
        public static void CleanLeftovers(string appDir)
        {
            // Removes the launcher's ".old" left by an earlier self-replacement and a
            // files.txt.new left by an interrupted list rewrite.
            TryDelete(Path.Combine(appDir, LauncherExe + ".old"));
            TryDelete(Path.Combine(appDir, ListFile + ".new"));
        }

        public static void TryDelete(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                // Clearing attributes first lets read-only files be deleted. Any I/O or access
                // error is swallowed.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
