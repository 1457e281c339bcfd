/*
 * Runs the launcher's command-line modes without a UI. The word in a[1] picks the mode: update,
 * version check, settings dump, game copy, path validation, launch info, log upload or main-window
 * screenshot. The arguments after it are that mode's inputs, and the last argument names the
 * report file. Every branch appends lines to one StringBuilder, which is written out even after an
 * exception. The return code is 0 on success, 1 on an exception and 3 for an unknown mode or too
 * few arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace VelteRo
{
    /// <summary>Командный режим без UI: обновление, копия игры, проверки,
    /// вход на сайт и снимок главного окна. Результат пишется в файл из последнего аргумента.</summary>
    static class Cli
    {
        public static int Run(string[] a)
        {
            // With no arguments this is null, so the final write throws, that error is swallowed,
            // and no report is produced.
            string output = a.Length > 0 ? a[a.Length - 1] : null;
            var sb = new System.Text.StringBuilder();
            int rc = 0;
            try
            {
              // a[2] is the site and a[3] the game folder. "full" counts only with six or more
              // arguments: "x update site dir full out" runs a full update, while in "x update
              // site dir out" a[4] is the report path.
              if (a.Length >= 5 && a[1] == "update")
              {
                Api api = new Api(a[2]);
                // Login is optional: with VELTERO_LOGIN unset the update runs without a token.
                CliLogin(api);
                Manifest m = Manifest.From(api.Call("/api/manifest", null));
                var u = new Updater { Api = api, GameDir = a[3], Progress = (t, f) => { if (t != null) sb.AppendLine(t); } };
                // Peers are fetched once up front, and RefreshPeers lets the Updater query the
                // same version's peer list again.
                u.Peers = P2P.Fetch(api, "", m.Version);
                u.RefreshPeers = () => P2P.Fetch(api, "", m.Version);
                int n = u.Run(m, a.Length >= 6 && a[4] == "full");
                sb.AppendLine("UPDATED " + n + " VERSION " + m.Version);
                sb.AppendLine("PEERS " + u.Peers.Count + " PEER_BYTES " + u.PeerBytes);
              }
              else if (a.Length >= 5 && a[1] == "version")
              {
                // One stopwatch times both steps: wNet is the site call, and the HAVE figure is
                // the total minus wNet.
                var sw = Stopwatch.StartNew();
                Api api = new Api(a[2]);
                string current = J.Str(J.Obj(api.Call("/api/config", null), "release"), "version");
                long wNet = sw.ElapsedMilliseconds;
                string have = Updater.InstalledVersion(a[3]);
                // QUICK is true only when the site reports a non-empty version equal to the
                // installed one.
                sb.AppendLine("SITE " + current + " (" + wNet + " ms) HAVE " + have + " (" + (sw.ElapsedMilliseconds - wNet) + " ms) QUICK " + (!string.IsNullOrEmpty(current) && current == have));
              }
              else if (a.Length >= 3 && a[1] == "settings")
              {
                Settings s = Settings.Load();
                sb.AppendLine("SEED " + s.Seed + " GAMEMBPS " + s.SeedGameMBps.ToString(System.Globalization.CultureInfo.InvariantCulture) + " REV " + s.SeedRev);
              }
              else if (a.Length >= 5 && a[1] == "install")
              {
                // The cancel callback always returns false, so this copy cannot be cancelled.
                // Progress calls with null text, which carry only a fraction, add no report line.
                int n = Installer.Copy(a[2], a[3], (t, f) => { if (t != null) sb.AppendLine(t); }, () => false);
                sb.AppendLine("COPIED " + n);
                sb.AppendLine("ISGAME " + Installer.IsGame(a[3]));
              }
              else if (a.Length >= 4 && a[1] == "validate")
              {
                // With exactly four arguments, a[3] is the report file, so an empty target is
                // validated. A null result prints OK.
                sb.AppendLine("VALIDATE " + (Installer.Validate(a[2], a.Length >= 5 ? a[3] : "") ?? "OK"));
              }
              else if (a.Length >= 6 && a[1] == "launchinfo")
              {
                Api api = new Api(a[2]);
                var login = new Dictionary<string, object>();
                login["login"] = a[3];
                login["password"] = a[4];
                // The token stays on this Api instance, so the /api/launch call below is made as
                // this user.
                api.Token = J.Str(api.Call("/api/login", login), "token");
                Dictionary<string, object> li = api.Call("/api/launch", new Dictionary<string, object>());
                sb.AppendLine("CMDLINE fromVLauncher::" + J.Str(li, "brand") + ":" + J.Str(li, "code") + ":" + J.Str(li, "login"));
                sb.AppendLine("HOST " + J.Str(li, "game_host") + " -> " + Hosts.ForThisMachine(J.Str(li, "game_host")));
              }
              else if (a.Length >= 7 && a[1] == "sendlogs")
              {
                Api api = new Api(a[2]);
                var login = new Dictionary<string, object>();
                login["login"] = a[3];
                login["password"] = a[4];
                api.Token = J.Str(api.Call("/api/login", login), "token");
                sb.AppendLine("SENT " + ClientLogs.Send(api, a[5], "cli"));
              }
              else if (a.Length >= 7 && a[1] == "shot")
              {
                MainForm.TestSite = a[2];
                Settings.NoSave = true;
                // A login of "-" skips signing in, but a[5] still fills the password slot because
                // seven arguments are required.
                if (a[4] != "-")
                {
                  Api api = new Api(a[2]);
                  var login = new Dictionary<string, object>();
                  login["login"] = a[4];
                  login["password"] = a[5];
                  MainForm.TestToken = J.Str(api.Call("/api/login", login), "token");
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var f = new MainForm(false);
                f.StartPosition = FormStartPosition.Manual;
                // The form is placed far off-screen and kept out of the taskbar, so it stays
                // invisible while still being drawn by DrawToBitmap.
                f.Location = new System.Drawing.Point(-4000, -4000);
                f.ShowInTaskbar = false;
                string png = a[3];
                f.Shown += (s, e) =>
                {
                  int w;
                  // Waits VELTERO_SHOT_WAIT seconds before the shot, 3 if unset or not a number, so
                  // page content has time to load.
                  if (!int.TryParse(Environment.GetEnvironmentVariable("VELTERO_SHOT_WAIT") ?? "", out w)) w = 3;
                  // A Windows Forms timer ticks on the UI thread, so the handler may use the form.
                  // For example, a wait of 3 gives a 3000 ms interval.
                  var t = new Timer { Interval = w * 1000 };
                  t.Tick += (s2, e2) =>
                  {
                    // Stopping first makes the shot happen once.
                    t.Stop();
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                      f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                      bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    sb.AppendLine("STATUS " + f.StatusText);
                    // Line breaks become '|' so the news stays on one report line.
                    sb.AppendLine("NEWS " + f.NewsText.Replace('\n', '|'));
                    // Closing the form ends Application.Run, which lets the SHOT line run.
                    f.Close();
                  };
                  t.Start();
                };
                Application.Run(f);
                sb.AppendLine("SHOT " + png);
              }
              else { sb.AppendLine("usage"); rc = 3; }
            }
            catch (Exception ex) { sb.AppendLine("ERROR " + ex.Message); rc = 1; }
            // A failed report write is ignored, and the return code is still returned.
            try { File.WriteAllText(output, sb.ToString(), System.Text.Encoding.UTF8); } catch (Exception) { }
            return rc;
        }

        /// <summary>
        /// Returns true only when the site gave a non-empty token. An unset VELTERO_PASS is sent as
        /// an empty password.
        /// </summary>
        static bool CliLogin(Api api)
        {
            string l = Environment.GetEnvironmentVariable("VELTERO_LOGIN");
            if (string.IsNullOrEmpty(l)) return false;
            var login = new Dictionary<string, object>();
            login["login"] = l;
            login["password"] = Environment.GetEnvironmentVariable("VELTERO_PASS") ?? "";
            api.Token = J.Str(api.Call("/api/login", login), "token");
            return !string.IsNullOrEmpty(api.Token);
        }
    }
}
