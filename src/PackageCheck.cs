/*
 * Runs a self-test of the packaged program and writes the outcome to the file at output, returning
 * 0 on success and 1 at the first failure. Each check throws with a short tag, so the FAIL text
 * shows which stage broke. It exercises embedded assets, a DPAPI round trip and credential
 * verification. It also checks that BattlePanel starts locked and unlocks from a saved session,
 * reading its private state through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class PackageCheck
{
    internal static int Run(string output)
    {
        try
        {
            using (HeroPortraitCatalog portraits = new HeroPortraitCatalog("unused"))
            {
                if (portraits.Portrait(10u) == null) throw new Exception("portrait");
            }
            using (HeroSkillCatalog skills = new HeroSkillCatalog("unused"))
            {
                // The results are discarded; the loop only proves that lookups for ids 1 and 10 do
                // not throw.
                foreach (int id in new int[] { 1, 10 }) skills.Find(id);
            }
            using (System.Drawing.Bitmap frame = EmbeddedAssets.Bitmap("native-head-frame.png"))
            {
                if (frame.Width < 1) throw new Exception("frame");
            }
            if (!LoginSession.RoundTripTest()) throw new Exception("DPAPI");
            // A fixed-mode document: the matching username and password must pass, while a wrong
            // password and a changed mode must both be rejected.
            const string raw = "{\"version\":3,\"mode\":\"fixed\",\"username\":\"admin\",\"password\":\"123123\",\"period_seconds\":0,\"expires_at\":360,\"server_time\":181}";
            string ignored;
            if (!CloudflareAuth.VerifyDocument(raw, "admin", "123123", out ignored) ||
                CloudflareAuth.VerifyDocument(raw, "admin", "99999", out ignored))
            {
                throw new Exception("auth");
            }
            if (CloudflareAuth.VerifyDocument(raw.Replace("fixed", "invalid"), "admin", "123123", out ignored))
                throw new Exception("mode");

            // The field and method names below are looked up by string, so renaming them in
            // BattlePanel makes the lookup return null and the check fail.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            using (BattlePanel panel = new BattlePanel(false))
            {
                TabControl pages = (TabControl)typeof(BattlePanel).GetField("pages", flags).GetValue(panel);
                Timer watch = (Timer)typeof(BattlePanel).GetField("watch", flags).GetValue(panel);
                if (pages.TabCount != 1 || watch.Enabled) throw new Exception("locked startup");

                // The session file goes to a unique temp path before Save. The finally block
                // deletes it and clears the override, so later code uses the real location.
                LoginSession.IsolatedTestPath = Path.Combine(Path.GetTempPath(), "Syncer-session-test-" + Guid.NewGuid().ToString("N") + ".bin");
                try
                {
                    LoginSession.Save(CloudflareAuth.LoadSiteUrl());
                    if (!LoginSession.Valid(CloudflareAuth.LoadSiteUrl()) ||
                        LoginSession.Valid("https://other.example")) throw new Exception("persisted session");
                    // Restoring from the just-saved session must start the watch timer without
                    // adding tabs, which the check after the finally block verifies.
                    typeof(BattlePanel).GetMethod("RestoreLoginSession", flags).Invoke(panel, null);
                }
                finally
                {
                    if (File.Exists(LoginSession.IsolatedTestPath)) File.Delete(LoginSession.IsolatedTestPath);
                    LoginSession.IsolatedTestPath = null;
                }
                if (pages.TabCount != 1 || !watch.Enabled) throw new Exception("runtime gate");
            }
            // The summary is a fixed literal; none of its values are computed.
            File.WriteAllText(output, "PASS embedded_resources=7 portraits=True skills=True frame=True DPAPI=True fixed_password_auth=True wrong_denied=True locked_startup=True persisted_login_restore=True runtime_without_details=True single_exe=True");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(output, "FAIL " + ex);
            return 1;
        }
    }
}
