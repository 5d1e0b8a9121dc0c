/*
 * Parses a flat JSON patch manifest with a regex instead of a JSON parser, keeping version, url,
 * sha256, size, notes and sig. It rejects entries with a malformed version or hash, an empty URL,
 * or a size outside 1..MaxSize. A parsed manifest can be verified against an embedded RSA public
 * key, using a newline-joined text of purpose, version, hash, size and URL. It can also be
 * compared with an installed version, and the static IsTrustedUrl vets a download URL against a
 * fixed list of HTTPS hosts.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenteRix.Shared.Net
{
    // 패치 매니페스트. 서버가 내는 JSON은 평평하고 구조가 고정돼 있어
    // JSON 파서 대신 필드 단위로 읽는다. version/url/sha256/size/notes/sig
    // 외의 필드는 무시한다.
    public sealed class PatchManifest
    {
        // 패치 서명을 검증하는 내장 공개키(모듈러스)다.
        private const string PublicModulus =
            "y0GChWD54+VyF9G67dpBrCyZ71BLBAkTlMiJgfMqkOSSz5Tc2JiBl2D6c0xZ8FkCjXe/vYvI5NmZo2Bny2CCdD" +
            "nLgNRXl4r7ErrdMwpJgXcePIrOOdWCEk0iq4Ez3UR3pOIoC+GQ6zOw/YqznYwGePejcqEsHli0shCu9YAmdRMz" +
            "CMJbuhJVOL9zJdm5e8IGefpnJHsrd7PPaRMSQla4mlkx9evUGghk/KsJg9b6gNfMBMLesOIxRAwkDsDjUShOpT" +
            "XkvvwUsmgUGbW6A4vqR28AImUGcN3YbrnT+hDU+j9SNUhXBpEj6Lk4u9olQ+e2L7ESCxRO7mMvJi6yn5QkZOPw" +
            "azDsjytRnQXcJmCePkVfAu3X7MNMSu2XQJUIUW9IN2MLEP95pbktRzNlbXpa9KlO5NlVWTO7gcc20+3OsEk3S0" +
            "M0W6+Y3NE+abmaIOp6eEctt8hjuVBirNCXIusBou4Jgpg2FoazKaUEvog4amFnf5qjFUmGbe7pY2n+bZep";

        // 서명 목적 문자열. 설치본 매니페스트와 게임 파일 목록의 서명을 서로 바꿔 쓰지 못하게 구분한다.
        public const string InstallerPurpose = "ifighter-patch-v1";
        public const string FilesPurpose = "ifighter-files-v1";

        /// <summary>
        /// Stays 0 when the size field is missing or unparseable, which TryParse then rejects.
        /// </summary>
        public long Size = 0;

        // 패치 설치본 최대 크기. 매니페스트의 size를 신뢰해 메모리나 임시파일을 채울 수 없게 한다.
        public const long MaxSize = 1L << 30;

        // 한 줄 JSON의 필드를 훑는다. 값에 '"'은 이스케이프된다.
        private static readonly Regex Field = new Regex(
            "\"(\\w+)\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(-?\\d+))",
            RegexOptions.CultureInvariant);

        private static readonly Regex VersionForm = new Regex(
            @"^\d{1,5}(\.\d{1,5}){0,3}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase only, which is why TryParse lowercases sha256 before testing it.
        /// </summary>
        private static readonly Regex HashForm = new Regex(
            "^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
        public string Signature = "";

        // 파일을 받을 수 있는 HTTPS 호스트.
        public static readonly string[] TrustedHosts = {
            "game.example",
            "www.game.example",
        };

        public static bool TryParse(string json, out PatchManifest manifest)
        {
            manifest = null;
            if (string.IsNullOrEmpty(json)) return false;
            var m = new PatchManifest();
            // Each match is a key with either a quoted string (group 2) or an integer literal
            // (group 3); unknown keys fall through the switch, and a key that repeats overwrites
            // the earlier value.
            foreach (Match f in Field.Matches(json))
            {
                string s = f.Groups[2].Success ? Unescape(f.Groups[2].Value) : f.Groups[3].Value;
                switch (f.Groups[1].Value)
                {
                    case "version": m.Version = s.Trim(); break;
                    case "url":     m.Url = s.Trim(); break;
                    case "sha256":  m.Sha256 = s.Trim().ToLowerInvariant(); break;
                    // A size that fails to parse, for example one beyond the range of long, leaves
                    // Size at 0 and so fails the size check below.
                    case "size":    long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out m.Size); break;
                    case "notes":   m.Notes = s; break;
                    case "sig":     m.Signature = s.Trim(); break;
                }
            }
            // 잘못된 값이 들어오면 업데이터가 내려받을 곳을 정하지 못하게 여기서 거른다.
            if (!VersionForm.IsMatch(m.Version)) return false;
            // Only emptiness is checked here; whether the host is acceptable is left to
            // IsTrustedUrl.
            if (m.Url.Length == 0) return false;
            if (!HashForm.IsMatch(m.Sha256)) return false;
            if (m.Size <= 0 || m.Size > MaxSize) return false;
            manifest = m;
            return true;
        }

        public bool IsNewerThan(string installedVersion)
        {
            // Strictly newer only: equal versions give false, and with a valid Version an
            // unparseable installed version counts as older.
            return CompareVersions(Version, installedVersion) > 0;
        }

        // 서명 대상 문안. Url을 넣어 다른 서명 있는 매니페스트에 경로만 붙여 바꿔치기하지 못하게 한다.
        public string SignedText(string purpose = InstallerPurpose)
        {
            // Example: purpose "ifighter-patch-v1", version 1.2, hash h, size 1048576 and url u
            // give five lines joined by \n with no trailing newline; the size uses invariant
            // digits so the text is identical on every locale.
            return purpose + "\n" + Version + "\n" + Sha256 + "\n" +
                   Size.ToString(CultureInfo.InvariantCulture) + "\n" + Url;
        }

        // 내장 공개키로 sig를 검증한다.
        public bool HasValidSignature(string purpose = InstallerPurpose)
        {
            // A missing signature counts as a failure.
            if (string.IsNullOrEmpty(Signature)) return false;
            try
            {
                byte[] sig = Convert.FromBase64String(Signature);
                using (RSA rsa = RSA.Create())
                {
                    // The key is rebuilt on every call from the embedded base64 modulus and the
                    // exponent bytes 01 00 01 (65537).
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(PublicModulus),
                        Exponent = new byte[] { 0x01, 0x00, 0x01 },
                    });
                    // Verifies a SHA-256 PKCS#1 v1.5 signature over the UTF-8 bytes of SignedText;
                    // malformed base64 or key data makes the method return false instead of
                    // throwing.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(SignedText(purpose)), sig,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        // "1.0.0.5" 형태 버전을 숫자 넷까지 비교한다. 없는 자리는 0으로 본다.
        public static int CompareVersions(string a, string b)
        {
            int[] pa, pb;
            bool na = TryParts(a, out pa), nb = TryParts(b, out pb);
            // A valid version ranks above an invalid one, and two invalid versions compare as
            // equal.
            if (!na || !nb) return na == nb ? 0 : (na ? 1 : -1);
            for (int i = 0; i < 4; i++)
            {
                int c = pa[i].CompareTo(pb[i]);
                if (c != 0) return c;
            }
            return 0;
        }

        private static bool TryParts(string v, out int[] parts)
        {
            parts = new int[4];
            // On failure parts stays all zeros; the regex guarantees at most four parts that
            // int.Parse can read.
            if (v == null || !VersionForm.IsMatch(v.Trim())) return false;
            string[] p = v.Trim().Split('.');
            for (int i = 0; i < p.Length; i++)
                parts[i] = int.Parse(p[i], CultureInfo.InvariantCulture);
            return true;
        }

        // 파일 주소는 신뢰하는 HTTPS 호스트를 거쳐야 하고 사용자 정보(계정/비밀번호)를 담지 않아야 한다.
        // 로컬 테스트용 loopback 주소는 allowLocal=true일 때만 허용한다.
        public static bool IsTrustedUrl(string url, bool allowLocal)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            // Links that embed user or password credentials are rejected outright.
            if (u.UserInfo.Length > 0) return false;
            string host = u.Host.ToLowerInvariant();
            // Normal downloads must use HTTPS to a listed host, matched after lowercasing; the
            // port is not checked.
            if (u.Scheme == "https" && Array.IndexOf(TrustedHosts, host) >= 0) return true;
            return allowLocal && (u.Scheme == "http" || u.Scheme == "https") &&
                   (host == "127.0.0.1" || host == "localhost");
        }

        private static string Unescape(string s)
        {
            // Returns the input unchanged when it contains nothing to unescape.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept as it is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'u':
                        int code;
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code))
                        {
                            // Each escape produces one UTF-16 code unit, so a character outside
                            // the BMP needs two consecutive escapes.
                            sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    default: sb.Append(n); break;   // 이스케이프한 '"', '\\', '/'는 그 문자 그대로 둔다
                }
            }
            return sb.ToString();
        }
    }
}
