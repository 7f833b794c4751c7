/*
 * Checks a username and password against a JSON record fetched from a configured HTTPS site. The
 * site root URL is read from a file under local application data, with a default as fallback, and
 * is reduced to scheme plus authority before use. Verify downloads /api/password with one retry
 * and passes the text to VerifyDocument, which checks the record's fixed shape and compares both
 * credentials. Failures return false with a message in problem.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

static class CloudflareAuth
{
    internal const string DefaultSiteUrl = "https://syncer-site.example";
    static string ConfigPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syncer", "cloudflare-site.txt"); } }
    /// <summary>
    /// A missing file or any read error yields the default, and the stored text is trimmed but not
    /// re-normalized.
    /// </summary>
    internal static string LoadSiteUrl() { try { return File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath, Encoding.UTF8).Trim() : DefaultSiteUrl; } catch { return DefaultSiteUrl; } }
    /// <summary>
    /// Normalizing first means an invalid URL throws and nothing is written.
    /// </summary>
    internal static void SaveSiteUrl(string url) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, NormalizeSiteUrl(url), new UTF8Encoding(false)); }
    internal static string NormalizeSiteUrl(string input)
    {
        Uri u; if (!Uri.TryCreate((input ?? "").Trim(), UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo) || u.AbsolutePath != "/" || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) throw new ArgumentException("请输入 Cloudflare Pages 站点根地址（HTTPS）。");
        // Returns scheme, host and any non-default port without a trailing slash, so paths can be
        // appended.
        return u.GetLeftPart(UriPartial.Authority);
    }
    internal static bool Verify(string siteUrl, string username, string password, out string problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password) || username.Length > 64 || password.Length > 128) { problem = "请输入账号和当前密码。"; return false; }
        string baseUrl;
        try { baseUrl = NormalizeSiteUrl(siteUrl); }
        catch (Exception e) { problem = e.Message; return false; }
        string json;
        try { json = Download(baseUrl + "/api/password"); }
        catch (Exception e) { problem = "Cloudflare 授权文件暂不可读，已拒绝登录：" + e.GetBaseException().Message; return false; }
        return VerifyDocument(json, username, password, out problem);
    }
    internal static bool VerifyDocument(string json, string username, string password, out string problem)
    {
        problem = null;
        Record r;
        // The 2048 limit matches the body cap enforced in Download.
        try { r = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2048 }.Deserialize<Record>(json); }
        catch { problem = "授权文件不是有效 JSON。"; return false; }
        // expires_at and server_time are parsed but never checked.
        if (r == null || r.version != 3 || r.mode != "fixed" || r.period_seconds != 0 || string.IsNullOrEmpty(r.username) || r.username.Length > 64 || string.IsNullOrEmpty(r.password) || r.password.Length > 128) { problem = "授权文件格式不符。"; return false; }
        if (!Same(username, r.username) || !Same(password, r.password)) { problem = "账号或密码不正确。"; return false; }
        return true;
    }
    static string Download(string url)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Exception last = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // The tick-count query makes each URL distinct, which bypasses cached copies.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "?t=" + DateTime.UtcNow.Ticks.ToString());
                // With redirects off, a 3xx response reaches the status check and fails.
                request.Method = "GET"; request.Timeout = 8000; request.ReadWriteTimeout = 8000; request.AllowAutoRedirect = false; request.UserAgent = "SyncerReadOnly/1.0"; request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new IOException("HTTP " + ((int)response.StatusCode).ToString());
                    // The decoder throws on invalid UTF-8, and that exception is not retried.
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false, true), true))
                    {
                        // Reading one character past the limit detects oversize: 2049 characters
                        // read means the body is rejected.
                        char[] buffer = new char[2049]; int n = reader.ReadBlock(buffer, 0, buffer.Length); if (n > 2048) throw new InvalidDataException("授权文件超过 2KB。"); return new string(buffer, 0, n);
                    }
                }
            }
            catch (WebException e) { last = e; if (attempt == 0) Thread.Sleep(250); }
            catch (IOException e) { last = e; if (attempt == 0) Thread.Sleep(250); }
        }
        throw new IOException(last == null ? "读取失败。" : last.Message, last);
    }
    /// <summary>
    /// The length difference and every byte pair are ORed into r, with the shorter array padded
    /// with zeros and no early exit. For "ab" against "abc", 2^3 is 1, so the result is false.
    /// </summary>
    static bool Same(string a, string b) { byte[] x = Encoding.UTF8.GetBytes(a), y = Encoding.UTF8.GetBytes(b); int r = x.Length ^ y.Length; for (int i = 0; i < Math.Max(x.Length, y.Length); i++) r |= (i < x.Length ? x[i] : 0) ^ (i < y.Length ? y[i] : 0); return r == 0; }
    internal sealed class Record { public int version { get; set; } public string username { get; set; } public string password { get; set; } public int period_seconds { get; set; } public long expires_at { get; set; } public long server_time { get; set; } public string mode { get; set; } }
}
