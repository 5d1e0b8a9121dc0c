using System;
using System.Configuration;
using System.Net;
using System.Windows.Forms;

namespace IFighter.Launcher
{
    // 런처 진입점. 실행 주소 인자를 검사한 뒤 런처 창을 연다.
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // ORs in TLS 1.2 so the protocols already enabled stay on.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            var u = new Updater();
            // The trailing separator is trimmed so later Path.Combine calls never produce a
            // doubled slash.
            u.AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // 설정 파일(IFighterLauncher.exe.config)에 Manifest와 AllowLocal이 함께 있으면 그 서버를 쓴다.
            string manifest = ConfigurationManager.AppSettings["Manifest"];
            string allowLocal = ConfigurationManager.AppSettings["AllowLocal"];
            if (manifest != null && allowLocal != null)
            {
                u.Manifest = manifest;
                bool.TryParse(allowLocal, out u.AllowLocal);
            }
            string launchNotice = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // 인자를 위치로 세지 않고 실행 주소인지로 판별한다.
                if (RenteRix.Shared.Net.LaunchUrl.IsLaunchUrl(a))
                {
                    // Only the check result is used here. The parsed token, host and port are
                    // thrown away.
                    if (IsPassable(a) && RenteRix.Shared.Net.LaunchUrl.TryParse(a, out _, out _, out _))
                    {
                        u.LaunchUrl = a;
                    }
                    else
                    {
                        launchNotice = "게임 실행 정보가 올바르지 않습니다.\n홈페이지에서 [게임시작]을 다시 눌러 주세요.";
                    }
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new LauncherForm(u, launchNotice))
                Application.Run(form);
            return 0;
        }

        // 주소를 그대로 다른 프로세스 인수에 넘길 수 있는지 본다.
        internal static bool IsPassable(string url)
        {
            if (url.Length > 512) return false;
            // 공백·제어문자·비ASCII와 따옴표류, 역슬래시는 거부한다.
            foreach (char ch in url)
            {
                // Allows only printable ASCII from '!' to '~', without quotes or backslash, so the
                // value cannot break out of quoting on a command line.
                if (ch <= ' ' || ch > '~' || ch == '"' || ch == '\\' || ch == '\'' || ch == '`') return false;
            }
            return true;
        }
    }

    public sealed class UpdateResult
    {
        public Outcome Outcome;
        public bool Patched;
        public string Message = "";
    }
}
