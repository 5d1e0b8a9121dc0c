/*
 * Recognises and parses launch links of the ifighter scheme, checking the command name, a
 * 64-character lowercase hex token, an optional host and a port.
 */
using System;

namespace RenteRix.Shared.Net
{
    // 브라우저 실행 링크(ifighter://start?token=...&host=...&port=...)를 파싱한다.
    public static class LaunchUrl
    {
        public const string Scheme = "ifighter";
        public const int TokenLength = 64;

        public static bool IsLaunchUrl(string arg)
        {
            return arg != null && arg.StartsWith("ifighter://", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryParse(string url, out string token, out string host, out int port)
        {
            token = null;
            host = "";
            port = 0;
            // Rejects other schemes and links over 512 characters before any parsing; a link
            // without a query string cannot carry a token.
            if (!IsLaunchUrl(url) || url.Length > 512) return false;
            int q = url.IndexOf('?');
            if (q < 0) return false;
            // start 뒤의 /는 쓰지 않는 빈 계층이라 허용한다; 다른 명령 이름은 거부한다.
            string command = url.Substring(Scheme.Length + 3, q - Scheme.Length - 3).TrimEnd('/');
            if (!string.Equals(command, "start", StringComparison.OrdinalIgnoreCase)) return false;
            string[] pairs = url.Substring(q + 1).Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                if (eq <= 0) continue;
                string k = pairs[i].Substring(0, eq);
                // Values are percent-decoded after '+' becomes a space; a repeated key overwrites
                // the earlier value, and a non-numeric port becomes -1 so the range check fails.
                string v = Uri.UnescapeDataString(pairs[i].Substring(eq + 1).Replace('+', ' '));
                if (k == "token") token = v;
                else if (k == "host") host = v;
                else if (k == "port" && !int.TryParse(v, out port)) port = -1;
            }
            if (!IsValidToken(token)) { token = null; return false; }
            if (port < 0 || port > 65535) return false;
            // An empty host is allowed; a non-empty one must be a recognisable DNS name or IP
            // address.
            if (host.Length > 0 && Uri.CheckHostName(host) == UriHostNameType.Unknown) return false;
            return true;
        }

        public static bool IsValidToken(string token)
        {
            if (token == null || token.Length != TokenLength) return false;
            for (int j = 0; j < token.Length; j++)
            {
                char c = token[j];
                // Only digits and lowercase a–f pass; uppercase hex letters are rejected.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }
    }
}
