// 게임 다운로드 서버의 대역(stand-in)이다. 진짜 서버는 여기 없다.
// 게임 파일 폴더 하나와 버전으로 version.txt, 파일 목록(files.txt), 파일마다 gzip 조각
// (files/<sha256>.bin), patch.json을 만들어 http://127.0.0.1:PORT/download/ 아래에 내보낸다.
// 서명 키가 없으므로 patch.json에 "sig"는 쓰지 않는다.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using IFighter.Launcher;

namespace IFighter.Stubs
{
    public sealed class PatchServer : IDisposable
    {
        private readonly Dictionary<string, byte[]> _content = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _log;

        public readonly string ManifestUrl;

        public PatchServer(string folder, string version, int port, TextWriter log)
        {
            _log = TextWriter.Synchronized(log);
            string root = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            ManifestUrl = root + "download/patch.json";

            var files = new List<PatchFile>();
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string path in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
            {
                string rel = path.Substring(full.Length).Replace(Path.DirectorySeparatorChar, '/');
                // version.txt는 아래에서 주어진 버전으로 만들고, 보호 대상은 목록에 넣을 수 없다.
                if (!string.Equals(rel, PatchApplier.VersionFile, StringComparison.OrdinalIgnoreCase) && !PatchApplier.IsProtected(rel))
                    files.Add(Add(rel, File.ReadAllBytes(path)));
            }
            files.Add(Add(PatchApplier.VersionFile, Encoding.ASCII.GetBytes(version + "\n")));

            byte[] list = new UTF8Encoding(false).GetBytes(PatchApplier.FormatList(files));
            _content["/download/files.txt"] = list;
            _content["/download/patch.json"] = Encoding.UTF8.GetBytes(
                "{\"version\": \"" + version + "\", \"url\": \"" + root + "download/files.txt\", \"sha256\": \""
                + PatchApplier.Sha256Hex(list) + "\", \"size\": " + list.Length.ToString(CultureInfo.InvariantCulture) + "}");

            _listener.Prefixes.Add(root);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // 파일 하나를 gzip으로 묶어 해시 이름의 조각으로 내보내고 목록 항목을 돌려준다.
        private PatchFile Add(string rel, byte[] data)
        {
            var packed = new MemoryStream();
            using (var gz = new GZipStream(packed, CompressionMode.Compress, true))
                gz.Write(data, 0, data.Length);
            var f = new PatchFile { Path = rel, Size = data.Length, PackedSize = packed.Length, Sha256 = PatchApplier.Sha256Hex(data) };
            _content["/download/files/" + PatchApplier.BlobName(f)] = packed.ToArray();
            return f;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                byte[] body;
                string path = ctx.Request.Url.AbsolutePath;
                bool found = _content.TryGetValue(path, out body);
                ctx.Response.StatusCode = found ? 200 : 404;
                _log.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + ctx.Response.StatusCode);
                try
                {
                    if (found)
                    {
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { }
                catch (IOException) { }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        // 사용법: PatchServer.exe <게임 파일 폴더> <버전> <포트>
        static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[2], out port))
            {
                Console.Error.WriteLine("사용법: mono PatchServer.exe <게임 파일 폴더> <버전> <포트>");
                return 2;
            }
            using (var server = new PatchServer(args[0], args[1], port, Console.Out))
            {
                Console.WriteLine("매니페스트: " + server.ManifestUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
