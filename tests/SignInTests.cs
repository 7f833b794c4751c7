using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

public class SignInTests : IDisposable
{
    private readonly string home = Path.Combine(Path.GetTempPath(), "syncer-test-" + Guid.NewGuid().ToString("N"));

    public SignInTests()
    {
        // The saved site address and session go to a folder of the test's own.
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        LoginSession.IsolatedTestPath = Path.Combine(home, "session.bin");
    }

    public void Dispose()
    {
        LoginSession.IsolatedTestPath = null;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(home, true);
    }

    [Fact]
    public void StartOpensLockedOnTheSignInTab()
    {
        using (BattlePanel panel = new BattlePanel(true))
        {
            TabControl pages = Lab.Get<TabControl>(panel, "pages");
            Assert.Equal(1, pages.TabCount);
            Assert.Equal("登录", pages.TabPages[0].Text);
            Assert.False(Lab.Get<Timer>(panel, "watch").Enabled);
            Assert.Equal(CloudflareAuth.DefaultSiteUrl, Lab.Get<TextBox>(panel, "site").Text);
        }
    }

    [Fact]
    public void SignInAgainstTheSiteUnlocksAndIsRemembered()
    {
        string document = Path.Combine(home, "password.json");
        File.WriteAllText(document, "{\"version\":3,\"mode\":\"fixed\",\"username\":\"lab\",\"password\":\"s3cret\",\"period_seconds\":0}");
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using (System.Diagnostics.Process site = Lab.Run("cloudflare-site", "\"" + document + "\" " + port))
        using (BattlePanel panel = new BattlePanel(false))
        {
            try
            {
                site.StandardOutput.ReadLine();
                Lab.Get<TextBox>(panel, "site").Text = "https://localhost:" + port;
                Lab.Get<TextBox>(panel, "account").Text = "lab";
                Lab.Get<TextBox>(panel, "password").Text = "wrong";
                Lab.Call(panel, "SignIn");
                Assert.Equal("账号或密码不正确。", Lab.Get<Label>(panel, "status").Text);
                Assert.False(Lab.Get<Timer>(panel, "watch").Enabled);

                Lab.Get<TextBox>(panel, "password").Text = "s3cret";
                Lab.Call(panel, "SignIn");
                Assert.True(Lab.Get<Timer>(panel, "watch").Enabled);
                Assert.False(Lab.Get<TextBox>(panel, "password").Enabled);
                Assert.Equal("https://localhost:" + port, CloudflareAuth.LoadSiteUrl());
                Assert.True(LoginSession.Valid(CloudflareAuth.LoadSiteUrl()));
            }
            finally { site.Kill(); }
        }
    }

    [Fact]
    public void RememberedSignInOpensUnlocked()
    {
        LoginSession.Save(CloudflareAuth.LoadSiteUrl());
        using (BattlePanel panel = new BattlePanel(true))
        {
            Assert.True(Lab.Get<Timer>(panel, "watch").Enabled);
            Assert.False(Lab.Get<TextBox>(panel, "account").Enabled);
            Assert.Equal(1, Lab.Get<TabControl>(panel, "pages").TabCount);
        }
    }

    [Fact]
    public void PackageCheckWritesPass()
    {
        string output = Path.Combine(home, "check.txt");
        Assert.Equal(0, PackageCheck.Run(output));
        Assert.StartsWith("PASS ", File.ReadAllText(output));
    }

    [Fact]
    public void SessionIsBoundToItsSiteAndRefusesCorruptBytes()
    {
        LoginSession.Save("https://a.example/");
        Assert.True(LoginSession.Valid("https://a.example"));
        Assert.False(LoginSession.Valid("https://b.example"));
        byte[] bytes = File.ReadAllBytes(LoginSession.IsolatedTestPath);
        bytes[bytes.Length - 1] ^= 1;
        File.WriteAllBytes(LoginSession.IsolatedTestPath, bytes);
        Assert.False(LoginSession.Valid("https://a.example"));
    }

    [Fact]
    public void SiteAddressMustBeAnHttpsRoot()
    {
        Assert.Equal("https://a.example:8443", CloudflareAuth.NormalizeSiteUrl(" https://a.example:8443/ "));
        foreach (string bad in new[] { "http://a.example", "https://a.example/api", "https://a.example/?x=1", "https://u:p@a.example", "a.example", null })
            Assert.Throws<ArgumentException>(() => CloudflareAuth.NormalizeSiteUrl(bad));
        string problem;
        Assert.False(CloudflareAuth.Verify("https://a.example", "lab", "", out problem));
        Assert.Equal("请输入账号和当前密码。", problem);
    }

    [Fact]
    public void DocumentRefusals()
    {
        string good = "{\"version\":3,\"mode\":\"fixed\",\"username\":\"lab\",\"password\":\"s3cret\",\"period_seconds\":0}", problem;
        Assert.True(CloudflareAuth.VerifyDocument(good, "lab", "s3cret", out problem));
        Assert.False(CloudflareAuth.VerifyDocument("{not json", "lab", "s3cret", out problem));
        Assert.Equal("授权文件不是有效 JSON。", problem);
        foreach (string changed in new[] { good.Replace("3,", "2,"), good.Replace("fixed", "rolling"), good.Replace("\"period_seconds\":0", "\"period_seconds\":60"), good.Replace("\"lab\"", "\"" + new string('a', 65) + "\""), "null" })
        {
            Assert.False(CloudflareAuth.VerifyDocument(changed, "lab", "s3cret", out problem));
            Assert.Equal("授权文件格式不符。", problem);
        }
        Assert.False(CloudflareAuth.VerifyDocument(good, "Lab", "s3cret", out problem));
        Assert.Equal("账号或密码不正确。", problem);
        Assert.False(CloudflareAuth.VerifyDocument(good, "lab", "s3cret!", out problem));
        Assert.False(CloudflareAuth.VerifyDocument(good.PadRight(2049), "lab", "s3cret", out problem));
        Assert.Equal("授权文件不是有效 JSON。", problem);
    }
}
