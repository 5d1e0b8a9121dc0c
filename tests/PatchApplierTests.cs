/*
 * Calls the launcher's patch code directly on files in a new temp folder for each test. It covers
 * parsing and writing the file list, unpacking one gzip piece against its hash, and applying a
 * whole update to a game folder. Each list line holds a hash, two numbers and a path, and the path
 * runs to the end of the line, so it can contain spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace IFighter.Launcher.Tests
{
    public class PatchApplierTests : IDisposable
    {
        const string Hash = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each case is refused for one reason: a line with no path, a path that climbs out with
        /// "..", a reserved device name, a name ending in a dot, the list's own name files.txt, and
        /// two paths that differ only in case.
        /// </summary>
        [Theory]
        [InlineData(Hash + " 10 5")]
        [InlineData(Hash + " 10 5 data/../a.dat")]
        [InlineData(Hash + " 10 5 CON.txt")]
        [InlineData(Hash + " 10 5 data.")]
        [InlineData(Hash + " 10 5 files.txt")]
        [InlineData(Hash + " 10 5 a.dat\n" + Hash + " 10 5 A.dat")]
        public void BadListIsRefused(string list)
        {
            Assert.False(PatchApplier.TryParseList(list, out _));
        }

        [Fact]
        public void ListKeepsSpacesAndReadsBackTheSame()
        {
            string text = Hash + " 10 5 My Game/a b.dat\n" + Hash + " 0 1 version.txt\n";
            Assert.True(PatchApplier.TryParseList(text, out List<PatchFile> files));
            Assert.Equal("My Game/a b.dat", files[0].Path);
            // Writing the parsed entries back must give the exact input text, including the
            // trailing newline.
            Assert.Equal(text, PatchApplier.FormatList(files));
        }

        [Fact]
        public void UnpackRefusesOtherContentAndLeavesNoFile()
        {
            var entry = Entry("a.dat", "expected");
            string target = Path.Combine(_dir, "a.dat");
            // "expectee" has the same length as "expected", so only the hash can tell the two
            // apart, not the size.
            using (var packed = new MemoryStream(Gzip("expectee")))
                Assert.Throws<InvalidDataException>(() => PatchApplier.Unpack(packed, target, entry));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void ApplyPlacesFilesAndCleansOnlyWhatTheOldListHad()
        {
            string app = Directory.CreateDirectory(Path.Combine(_dir, "game")).FullName;
            string stage = Directory.CreateDirectory(Path.Combine(_dir, "stage")).FullName;
            File.WriteAllText(Path.Combine(app, "old.dat"), "old");
            File.WriteAllText(Path.Combine(app, "user.txt"), "mine");
            File.WriteAllText(Path.Combine(app, "sub"), "now a folder");
            File.WriteAllText(Path.Combine(app, "IFighterLauncher.exe"), "launcher 1");
            // The old list names old.dat, sub and the launcher but not user.txt, and the checks
            // below expect only listed files to be removed.
            File.WriteAllText(Path.Combine(app, "files.txt"), PatchApplier.FormatList(new[] { Entry("old.dat", "old"), Entry("sub", "now a folder"), Entry("IFighterLauncher.exe", "launcher 1") }));

            var shared1 = Entry("a.dat", "shared");
            // This has the same content as shared1, so the one staged piece named by that hash
            // must serve both paths, and sub, which is a file now, has to become a folder.
            var shared2 = Entry("sub/b.dat", "shared");
            var launcher = Entry("IFighterLauncher.exe", "launcher 2");
            var version = Entry("version.txt", "1.1\n");
            File.WriteAllText(Path.Combine(stage, shared1.Sha256), "shared");
            File.WriteAllText(Path.Combine(stage, launcher.Sha256), "launcher 2");
            File.WriteAllText(Path.Combine(stage, version.Sha256), "1.1\n");
            var all = new[] { shared1, shared2, launcher, version };
            string list = PatchApplier.FormatList(all);

            // The last argument names the launcher's own exe; the checks expect the new exe in its
            // place and the old one kept as IFighterLauncher.exe.old.
            PatchApplier.Apply(stage, app, all, all, list, Path.Combine(app, "IFighterLauncher.exe"));

            Assert.Equal("shared", File.ReadAllText(Path.Combine(app, "a.dat")));
            Assert.Equal("shared", File.ReadAllText(Path.Combine(app, "sub", "b.dat")));
            Assert.Equal("launcher 2", File.ReadAllText(Path.Combine(app, "IFighterLauncher.exe")));
            Assert.Equal("launcher 1", File.ReadAllText(Path.Combine(app, "IFighterLauncher.exe.old")));
            Assert.False(File.Exists(Path.Combine(app, "old.dat")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(app, "user.txt")));
            Assert.Equal(list, File.ReadAllText(Path.Combine(app, "files.txt")));
            Assert.Equal("1.1", PatchApplier.ReadVersion(app));
        }

        internal static PatchFile Entry(string path, string content)
        {
            byte[] data = Encoding.UTF8.GetBytes(content);
            // Internal so that the updater tests can write an old files.txt in the same format.
            return new PatchFile { Path = path, Size = data.Length, PackedSize = Gzip(content).Length, Sha256 = PatchApplier.Sha256Hex(data) };
        }

        static byte[] Gzip(string content)
        {
            var packed = new MemoryStream();
            using (var gz = new GZipStream(packed, CompressionMode.Compress))
            {
                byte[] data = Encoding.UTF8.GetBytes(content);
                gz.Write(data, 0, data.Length);
            }
            // Disposing the GZipStream writes the final gzip block and also closes the
            // MemoryStream, but ToArray still works on a closed MemoryStream.
            return packed.ToArray();
        }
    }
}
