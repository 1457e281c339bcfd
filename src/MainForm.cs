/*
 * Runs the launcher window: the constructor builds a fixed-layout form, and Load sets up the
 * server address and an Api client, then starts RefreshAll on a background thread to fetch status,
 * news and the account. The play button, the verify and install links and the signal listeners all
 * lead to Work on a worker thread. Work checks the installed version, fetches a manifest, lets
 * Updater fetch files, then asks the server for a launch code and starts the game. Worker threads
 * reach controls only through Ui (queued) or OnUi (blocking). The busy, pausing, paused and
 * closing flags coordinate pausing, resuming and shutdown across those threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VelteRo {

// Своё окно лаунчера (не MessageBox): тёмный стиль с розовым акцентом, скруглённые кнопки.
internal class MainForm : Form {
    /// <summary>
    /// When TestSite is non-null at Load, OnLoadForm uses it and TestToken as the server and
    /// session. It then skips protocol registration, game-folder detection, the site prompt and
    /// signal listening. RefreshAll also suppresses the launcher-update notice.
    /// </summary>
    public static string TestSite;
    public static string TestToken;

    /// <summary>
    /// SetBusy chooses among these captions: the pause caption while busy, the resume caption after
    /// a pause, and the play caption otherwise.
    /// </summary>
    const string PlayText = "▶  ИГРАТЬ", PauseText = "⏸  ПАУЗА", ResumeText = "▶  ПРОДОЛЖИТЬ";
    /// <summary>
    /// Loaded once in the constructor and changed from both the UI thread and worker threads; each
    /// change is followed by Save so it persists.
    /// </summary>
    readonly Settings settings;
    /// <summary>
    /// Created in OnLoadForm and replaced by Logout; workers read whichever instance is current
    /// when they call it.
    /// </summary>
    Api api;
    Manifest lastManifest;
    /// <summary>
    /// True while a worker started by StartWork, StartInstall or DoAuth runs; it blocks a second
    /// start and turns the play button into a pause request.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set from the constructor argument and consumed once by MaybePlayOnStart after the account
    /// has loaded.
    /// </summary>
    bool playOnStart;
    /// <summary>
    /// Volatile because the signal threads and the updater's cancel check poll it from other
    /// threads; once set, Ui drops every further UI update.
    /// </summary>
    volatile bool closing;
    /// <summary>
    /// Set by the play button during work; the updater's cancel delegate sees it, and the worker's
    /// finally block clears it again.
    /// </summary>
    volatile bool pausing;
    /// <summary>
    /// Only changes the idle caption to the resume text; a successful Work run clears it.
    /// </summary>
    bool paused;

    HeaderPanel header;
    RichTextBox news;
    Panel loginView, accountView;
    TextBox loginBox, passBox, pass2Box;
    Label pass2Label, authTitle, authMsg;
    CheckBox remember;
    GradientButton authBtn;
    LinkLabel modeLink;
    bool registerMode;
    Label accLogin, accChar, progressText;
    ProgressLine progress;
    GradientButton playBtn;
    LinkLabel folderLink, verifyLink, siteLink, installLink, langLink;
    Label folderLabel;

    /// <summary>
    /// Read-only views of the news text and the header status for code outside the form.
    /// </summary>
    public string NewsText { get { return news.Text; } }
    public string StatusText { get { return header.Status; } }

    /// <summary>
    /// The play argument requests an automatic start once loading is done. All coordinates are
    /// pixels at 96 DPI and scale with the screen DPI.
    /// </summary>
    public MainForm(bool play) {
        settings = Settings.Load();
        playOnStart = play;

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "ms_ru";
        ClientSize = new Size(940, 600);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 10f);
        // If the icon cannot be read from the launcher's own executable, the form keeps its
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Self.ExePath); } catch (Exception) { }
        DoubleBuffered = true;

        header = new HeaderPanel();
        header.Location = new Point(0, 0);
        header.Size = new Size(940, 92);
        Controls.Add(header);

        CardPanel left = new CardPanel();
        left.Location = new Point(24, 112);
        left.Size = new Size(560, 336);
        left.Controls.Add(new Label {
            Text = "Новости", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Theme.Text,
            BackColor = Color.Transparent, Location = new Point(20, 16), AutoSize = true });
        news = new RichTextBox();
        news.Location = new Point(22, 52);
        news.Size = new Size(516, 262);
        news.ReadOnly = true;
        news.BorderStyle = BorderStyle.None;
        news.BackColor = Theme.Card;
        news.ForeColor = Theme.TextSoft;
        news.ScrollBars = RichTextBoxScrollBars.Vertical;
        news.TabStop = false;
        news.DetectUrls = true;
        news.Font = new Font("Segoe UI", 10f);
        // Links that DetectUrls finds in the news open through Open, which ignores empty links and
        // failures.
        news.LinkClicked += delegate(object s, LinkClickedEventArgs e) { Open(e.LinkText); };
        left.Controls.Add(news);
        Controls.Add(left);

        CardPanel right = new CardPanel();
        right.Location = new Point(604, 112);
        right.Size = new Size(312, 336);
        Controls.Add(right);
        // Both views occupy the same spot in the right card; ShowLoggedIn keeps exactly one of
        // them visible.
        BuildLoginView(right);
        BuildAccountView(right);

        progressText = new Label();
        progressText.Location = new Point(24, 468);
        progressText.Size = new Size(640, 22);
        progressText.ForeColor = Theme.TextSoft;
        progressText.Text = "";
        progressText.AutoEllipsis = true;
        progressText.BackColor = Color.Transparent;
        progressText.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        progress = new ProgressLine();
        progress.Location = new Point(24, 494);
        progress.Size = new Size(640, 12);

        folderLabel = new Label();
        folderLabel.Location = new Point(24, 516);
        folderLabel.Size = new Size(640, 20);
        folderLabel.ForeColor = Theme.Muted;
        folderLabel.Font = new Font("Segoe UI", 9f);
        folderLabel.AutoEllipsis = true;
        folderLabel.BackColor = Color.Transparent;

        folderLink = MakeLink("Папка игры…", new Point(24, 546));
        folderLink.LinkClicked += delegate { ChooseFolder(false); };
        verifyLink = MakeLink("Проверить файлы", new Point(140, 546));
        // Verification runs Work with a full check and without launching the game.
        verifyLink.LinkClicked += delegate { StartWork(false, true); };
        siteLink = MakeLink("Сайт", new Point(282, 546));
        siteLink.LinkClicked += delegate { Open(settings.Site); };
        installLink = MakeLink("Установить игру…", new Point(336, 546));
        installLink.LinkClicked += delegate { StartInstall(); };
        langLink = MakeLink("Язык: " + Installer.LanguageName(settings.Language), new Point(490, 546));
        // The menu is rebuilt on every click from the rows of Installer.Languages: column 0 is the
        // code and column 2 the caption, and the saved language is checked. Picking one saves it
        // and, if a game folder is set, applies it to the folder right away.
        langLink.LinkClicked += delegate {
            ContextMenu cm = new ContextMenu();
            foreach (string[] l in Installer.Languages) {
                // Each menu item's delegate captures its own row's code, not a shared loop
                // variable.
                string code = l[0];
                MenuItem mi = new MenuItem(l[2], delegate {
                    settings.Language = code;
                    settings.Save();
                    langLink.Text = "Язык: " + Installer.LanguageName(code);
                    if (!String.IsNullOrEmpty(settings.GameDir)) Installer.ForceLanguage(settings.GameDir, code);
                });
                mi.Checked = code == settings.Language;
                cm.MenuItems.Add(mi);
            }
            cm.Show(langLink, new Point(0, langLink.Height));
        };

        playBtn = new GradientButton();
        playBtn.Text = PlayText;
        playBtn.Location = new Point(696, 466);
        playBtn.Size = new Size(220, 72);
        playBtn.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
        // While busy, a click requests a pause instead of starting work. The button stays disabled
        // until the worker's finally calls SetBusy, and the pausing check drops repeated clicks.
        playBtn.Click += delegate {
            if (busy) {
                // Пауза: отменяем текущую работу — потом продолжим.
                if (pausing) return;
                pausing = true; playBtn.Enabled = false;
                SetProgress("Ставлю на паузу…", -1);
            } else StartWork(true, false);
        };

        Controls.AddRange(new Control[] { progressText, progress, folderLabel,
            folderLink, verifyLink, siteLink, installLink, playBtn });
        ResumeLayout(true);

        // Enter triggers the auth button until ShowLoggedIn switches this to the play button.
        AcceptButton = authBtn;
        Load += OnLoadForm;
        // Закрыл крестиком при включённой раздаче — прячемся в трей, сеть остаётся живой.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            // A user close with seeding on is cancelled and the window goes to the tray. The
            // tray's Exit (quitting), an explicit close (closing) and every other close reason
            // proceed, setting closing so background threads stop and removing the tray icon.
            if (!closing && !quitting && settings != null && settings.Seed
                    && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                ToTray();
            } else {
                closing = true;
                if (tray != null) tray.Visible = false;
            }
        };
    }

    // ---- Значок в трее: раздача с лаунчером не закрывается, когда его убрали в трей. ----

    NotifyIcon tray;
    /// <summary>
    /// Set only by the tray menu's Exit so that the following Close is not turned into another
    /// hide.
    /// </summary>
    volatile bool quitting;
    /// <summary>
    /// Keeps the tray balloon to once per run of the program.
    /// </summary>
    bool trayTold;
    /// <summary>
    /// Serves both as the clock that throttles SetProgress and as the lock object guarding it.
    /// </summary>
    readonly Stopwatch lastTick = Stopwatch.StartNew();

    /// <summary>
    /// Creates the tray icon on first use and reuses it afterwards. Its menu either restores the
    /// window or quits for real.
    /// </summary>
    void ToTray() {
        if (tray == null) {
            tray = new NotifyIcon();
            tray.Icon = Icon;
            tray.Text = "Club VelteRo — раздаёт игру";
            ContextMenu cm = new ContextMenu();
            cm.MenuItems.Add("Открыть", delegate { FromTray(); });
            cm.MenuItems.Add("Выход", delegate { quitting = true; tray.Visible = false; Close(); });
            tray.ContextMenu = cm;
            tray.DoubleClick += delegate { FromTray(); };
        }
        tray.Visible = true;
        Hide();
        if (!trayTold) {
            trayTold = true;
            // The balloon is optional, so a failure to show it is ignored.
            try {
                tray.ShowBalloonTip(6000, "Club VelteRo",
                    "Лаунчер свёрнут сюда и раздаёт игру другим игрокам. Выйти совсем — правой кнопкой по значку, «Выход».",
                    ToolTipIcon.Info);
            } catch (Exception) { }
        }
    }

    /// <summary>
    /// Restores a window that is hidden or minimized and brings it to the front.
    /// </summary>
    void FromTray() {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Adds the link straight to the form, so callers only wire up its click handler.
    /// </summary>
    LinkLabel MakeLink(string text, Point at) {
        LinkLabel l = new LinkLabel();
        l.Text = text;
        l.Location = at;
        l.AutoSize = true;
        l.LinkColor = Theme.Cyan;
        l.ActiveLinkColor = Theme.Pink;
        l.VisitedLinkColor = Theme.Cyan;
        l.LinkBehavior = LinkBehavior.HoverUnderline;
        l.BackColor = Color.Transparent;
        l.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        Controls.Add(l);
        return l;
    }

    Label Muted(string text, Point at) {
        return new Label { Text = text, Location = at, AutoSize = true,
            ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f) };
    }

    /// <summary>
    /// The InputBox wrapper is what gets placed and sized; callers get its inner TextBox and reach
    /// the wrapper through its Parent.
    /// </summary>
    TextBox Input(Control parent, Point at, bool password) {
        InputBox b = new InputBox(password);
        b.Location = at;
        b.Size = new Size(276, 38);
        parent.Controls.Add(b);
        return b.Box;
    }

    /// <summary>
    /// Clips the control to a rounded rectangle of its current size, so it must be called after
    /// sizing; later resizes do not update the region.
    /// </summary>
    static void RoundTo(Control c, int rad) {
        using (System.Drawing.Drawing2D.GraphicsPath p = GradientButton.Round(new Rectangle(0, 0, c.Width, c.Height), rad))
            c.Region = new Region(p);
    }

    void BuildLoginView(Control parent) {
        loginView = new Panel();
        loginView.Location = new Point(2, 2); loginView.Size = new Size(308, 322);
        loginView.BackColor = Theme.Card;
        authTitle = new Label { Text = "Вход", Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Theme.Text, Location = new Point(15, 12), AutoSize = true, BackColor = Color.Transparent };
        loginView.Controls.Add(authTitle);
        loginView.Controls.Add(Muted("Логин", new Point(17, 46)));
        loginBox = Input(loginView, new Point(15, 64), false);
        // Logins are limited to 16 characters at input.
        loginBox.MaxLength = 16;
        // The last saved login is pre-filled, so usually only the password is needed.
        loginBox.Text = settings.Login ?? "";
        loginView.Controls.Add(Muted("Пароль", new Point(17, 106)));
        passBox = Input(loginView, new Point(15, 124), true);
        pass2Label = Muted("Пароль ещё раз", new Point(17, 166));
        pass2Box = Input(loginView, new Point(15, 184), true);
        loginView.Controls.Add(pass2Label);
        remember = new CheckBox { Text = "Запомнить меня", Checked = true, ForeColor = Theme.TextSoft,
            Location = new Point(17, 212), AutoSize = true, BackColor = Color.Transparent };
        loginView.Controls.Add(remember);
        authBtn = new GradientButton { Text = "Войти", Location = new Point(15, 240), Size = new Size(278, 46) };
        authBtn.Click += delegate { DoAuth(); };
        loginView.Controls.Add(authBtn);
        modeLink = new LinkLabel { Text = "Нет аккаунта? Регистрация", Location = new Point(17, 290),
            AutoSize = true, LinkColor = Theme.Cyan, ActiveLinkColor = Theme.Pink,
            LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        modeLink.LinkClicked += delegate { SetRegisterMode(!registerMode); };
        loginView.Controls.Add(modeLink);
        authMsg = new Label { Location = new Point(17, 188), Size = new Size(276, 22),
            ForeColor = Theme.Bad, BackColor = Color.Transparent, AutoEllipsis = true,
            Font = new Font("Segoe UI", 9f) };
        loginView.Controls.Add(authMsg);
        parent.Controls.Add(loginView);
        RoundTo(loginView, 16);
        // The positions given at creation above are overwritten here by the login-mode layout.
        SetRegisterMode(false);
    }

    // Раскладка формы зависит от режима: скрытую часть убираем целиком (размеры фиксированы).
    void SetRegisterMode(bool on) {
        registerMode = on;
        authTitle.Text = on ? "Регистрация" : "Вход";
        authBtn.Text = on ? "Создать аккаунт" : "Войти";
        modeLink.Text = on ? "Уже есть аккаунт? Вход" : "Нет аккаунта? Регистрация";
        // pass2Box.Parent is the InputBox wrapper, so the whole framed field is hidden, not just
        // the text box.
        pass2Label.Visible = pass2Box.Parent.Visible = on;
        // The login layout puts the checkbox, button and message at 170, 196 and 246. Register
        // mode moves each down by 58 (to 228, 254 and 304) to make room for the second password
        // field.
        remember.Location = new Point(17, on ? 228 : 170);
        authBtn.Location = new Point(15, on ? 254 : 196);
        authMsg.Location = new Point(17, on ? 304 : 246);
        modeLink.Location = new Point(17, 296);     // на самом дне карточки
        authMsg.Text = "";
    }

    /// <summary>
    /// Starts hidden; it appears only when ShowLoggedIn receives a non-empty login.
    /// </summary>
    void BuildAccountView(Control parent) {
        accountView = new Panel();
        accountView.Location = new Point(2, 2); accountView.Size = new Size(308, 322);
        accountView.BackColor = Theme.Card;
        accountView.Visible = false;
        accountView.Controls.Add(new Label { Text = "Аккаунт", Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Theme.Text, Location = new Point(15, 12), AutoSize = true, BackColor = Color.Transparent });
        accountView.Controls.Add(Muted("Вы вошли как", new Point(17, 52)));
        accLogin = new Label { Location = new Point(17, 72), Size = new Size(276, 34),
            Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = Theme.Pink,
            BackColor = Color.Transparent, AutoEllipsis = true };
        accountView.Controls.Add(accLogin);
        accountView.Controls.Add(Muted("Персонаж", new Point(17, 116)));
        accChar = new Label { Location = new Point(17, 136), Size = new Size(276, 26),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Theme.Text,
            BackColor = Color.Transparent, AutoEllipsis = true };
        accountView.Controls.Add(accChar);
        Label hint = new Label { Location = new Point(17, 170), Size = new Size(276, 50),
            ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f),
            Text = "Нажмите «Играть»: в первый раз лаунчер скачает игру, потом просто запустит её. Нет персонажа — создадите при первом входе." };
        accountView.Controls.Add(hint);
        LinkLabel logout = new LinkLabel { Text = "Выйти из аккаунта", Location = new Point(17, 296),
            AutoSize = true, LinkColor = Theme.Cyan, ActiveLinkColor = Theme.Pink,
            LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        logout.LinkClicked += delegate { Logout(); };
        accountView.Controls.Add(logout);
        parent.Controls.Add(accountView);
        RoundTo(accountView, 16);
    }

    /// <summary>
    /// Off the UI thread the action is queued with BeginInvoke and the caller does not wait; on the
    /// UI thread it runs inline. After closing or disposal it is dropped, and any exception from
    /// the call or the action is swallowed.
    /// </summary>
    void Ui(Action a) {
        if (closing || IsDisposed) return;
        try { if (InvokeRequired) BeginInvoke(a); else a(); } catch (Exception) { }
    }

    // Прогресс идёт из потока воркера — пачками, а не на каждый пакет (иначе Invoke-шторм и фриз UI).
    void SetProgress(string text, double frac) {
        // Only text-less updates below 1 are throttled: such a call within 60 ms of the last one
        // is dropped. For example, updates at 0, 30 and 70 ms show the first and the third. Text
        // updates and completion (1) always pass.
        if (text == null && frac < 1) {
            bool got = false;
            try {
                // The ref flag ensures Monitor.Exit runs only if the lock was actually taken.
                Monitor.Enter(lastTick, ref got);
                if (lastTick.ElapsedMilliseconds < 60) return;
                lastTick.Restart();
            } finally {
                if (got) Monitor.Exit(lastTick);
            }
        }
        Ui(delegate {
            if (text != null) {
                progressText.Text = text;
                progressText.ForeColor = Theme.TextSoft;
            }
            // A negative fraction changes the text only and leaves the bar where it was.
            if (frac >= 0) progress.Value = frac;
        });
    }

    void Error(string text) {
        Ui(delegate {
            // Newlines are flattened because the label shows one line. The red colour stays until
            // the next SetProgress call that carries text.
            progressText.Text = text.Replace("\n", " ");
            progressText.ForeColor = Theme.Bad;
        });
    }

    static void Open(string url) {
        if (String.IsNullOrEmpty(url)) return;
        // Shell execution hands the URL to the system's default handler, and any failure to open
        // it is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    void SetBusy(bool b) {
        // busy changes at once on the calling thread, while the control changes are queued through
        // Ui.
        busy = b;
        Ui(delegate {
            // Кнопка не выключается: в активной работе это «Пауза», в остальном — «Играть».
            playBtn.Enabled = true;
            playBtn.Text = b ? PauseText : (paused ? ResumeText : PlayText);
            authBtn.Enabled =
            verifyLink.Enabled = folderLink.Enabled = installLink.Enabled = langLink.Enabled = !b;
            playBtn.Invalidate();
        });
    }

    /// <summary>
    /// Shows the saved game folder, or a hint to play or install when none is set.
    /// </summary>
    void ShowFolder() {
        Ui(delegate {
            folderLabel.Text = "Папка игры: " +
                (String.IsNullOrEmpty(settings.GameDir) ? "не установлена — нажмите «Играть» или «Установить игру…»"
                                                        : settings.GameDir);
        });
    }

    /// <summary>
    /// The site must be known before the Api is built. The prompt runs here on the UI thread, and
    /// cancelling it closes the form.
    /// </summary>
    void OnLoadForm(object sender, EventArgs e) {
        if (TestSite != null) {
            settings.Site = TestSite;
            api = new Api(TestSite);
            api.Token = TestToken;
            settings.Seed = false;                          // в тестовом режиме никого не тревожим
            ShowFolder();
            new Thread(RefreshAll) { IsBackground = true }.Start();
            return;
        }

        Self.RegisterProtocol(null);
        string appDir = Path.GetDirectoryName(Self.ExePath);
        // Лаунчер лежит в папке игры — берём её.
        if (String.IsNullOrEmpty(settings.GameDir) || !Installer.IsGame(settings.GameDir)) {
            if (Installer.IsGame(appDir) && Directory.Exists(Path.Combine(appDir, ".veltero"))) {
                settings.GameDir = appDir;
                settings.Save();
            }
        }
        ShowFolder();
        if (String.IsNullOrEmpty(settings.Site)) {
            // Первый запуск: без адреса сервера идти некуда — просим один раз и помним.
            string s = Prompt("Адрес сайта сервера", "Например: http://192.168.1.50:8080");
            if (String.IsNullOrEmpty(s)) { Close(); return; }
            if (!s.StartsWith("http")) s = "http://" + s;
            settings.Site = s.TrimEnd('/');
            settings.Save();
        }
        api = new Api(settings.Site);
        api.Token = settings.GetToken();
        // Signal listeners start before the background refresh so a second copy can reach this
        // window during loading.
        ListenSignals();
        new Thread(RefreshAll) { IsBackground = true }.Start();
    }

    // «Вторая копия лаунчера» шлёт сигналы по именованным событиям:
    // Play — сразу игра, Show — поднять окно.
    void ListenSignals() {
        // Starts one background thread per named auto-reset event. The one-second wait timeout
        // lets each loop notice closing within about a second. The action is built once per thread
        // and reused. The play signal restores the window and calls StartWork, which returns at
        // once if work is already running.
        foreach (Tuple<string, bool> sig in new[] {
                     Tuple.Create(Program.PlayEvent, true), Tuple.Create(Program.ShowEvent, false) }) {
            string evName = sig.Item1;
            bool play = sig.Item2;
            EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset, evName);
            new Thread(delegate() {
                System.Action act = null;
                while (!closing) {
                    if (!ev.WaitOne(1000)) continue;
                    if (act == null) act = delegate() {
                        if (!Visible) Show();
                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                        Activate();
                        if (play) StartWork(true, false);
                    };
                    Ui(act);
                }
            }) { IsBackground = true }.Start();
        }
    }

    // Всё сетевое — на фоне, форма не должна замирать; UI трогаем только через Ui().
    void RefreshAll() {
        // Fetches the config first and updates the header, checks the launcher hash, then loads
        // news and the account in that order. Any exception escaping here marks the site
        // unavailable, shows the message and switches to the login view.
        try {
            Dictionary<string, object> cfg = api.Call("/api/config", null);
            bool online = J.Bool(cfg, "online");
            Dictionary<string, object> rel = J.Obj(cfg, "release");
            Ui(delegate {
                header.SetStatus(online ? "сервер онлайн" : "сервер выключен", online ? Theme.Ok : Theme.Bad);
                header.SetVersion(rel != null ? "версия игры " + J.Str(rel, "version") : "выпуск игры не опубликован");
            });

            Dictionary<string, object> launcher = J.Obj(cfg, "launcher");
            // The notice appears only outside test mode, when the config has a non-empty launcher
            // hash that differs from Self.Sha(); it goes to the progress line.
            if (TestSite == null && launcher != null &&
                    !String.IsNullOrEmpty(J.Str(launcher, "sha256")) &&
                    J.Str(launcher, "sha256") != Self.Sha()) {
                SetProgress("Вышла новая версия лаунчера — скачайте её на сайте (ссылка «Сайт» внизу).", 0);
            }

            LoadNews(rel);
            LoadMe();
        } catch (Exception e) {
            Ui(delegate { header.SetStatus("сайт недоступен", Theme.Bad); });
            Error(e.Message);
            Ui(delegate { ShowLoggedIn(null, null); });
        }
    }

    /// <summary>
    /// Any failure fetching news leaves the list empty instead of failing the refresh.
    /// </summary>
    void LoadNews(Dictionary<string, object> rel) {
        // Собираем на фоне, RichTextBox заполняем уже на UI-потоке.
        List<Tuple<string, string, string>> items = new List<Tuple<string, string, string>>();
        try {
            Dictionary<string, object> d = api.Call("/api/news", null);
            foreach (object o in J.Arr(d, "news")) {
                Dictionary<string, object> it = o as Dictionary<string, object>;
                if (it == null) continue;
                // created_at is taken as Unix seconds and shown as a local date with Russian month
                // names.
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(J.Long(it, "created_at")).ToLocalTime();
                items.Add(Tuple.Create(dt.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("ru-RU")),
                    J.Str(it, "title"), J.Str(it, "body")));
            }
        } catch (Exception) { }
        // Release notes come first, then the news items; if nothing was added, a placeholder is
        // shown. The box is scrolled back to the top.
        Ui(delegate {
            news.Clear();
            if (rel != null && !String.IsNullOrEmpty(J.Str(rel, "notes")))
                AddNews("Версия " + J.Str(rel, "version"), "Что нового", J.Str(rel, "notes"));
            foreach (Tuple<string, string, string> it in items) AddNews(it.Item1, it.Item2, it.Item3);
            if (news.TextLength == 0) AddNews("", "Пока тихо", "Новостей нет.");
            news.SelectionStart = 0;
            news.ScrollToCaret();
        });
    }

    /// <summary>
    /// Each run's font and colour are set before AppendText so the new text takes that style. An
    /// empty date skips the date line.
    /// </summary>
    void AddNews(string date, string title, string body) {
        if (!String.IsNullOrEmpty(date)) {
            news.SelectionFont = new Font("Segoe UI", 8.5f);
            news.SelectionColor = Theme.Muted;
            news.AppendText(date + "\n");
        }
        news.SelectionFont = new Font("Segoe UI", 11f, FontStyle.Bold);
        news.SelectionColor = Theme.Pink;
        news.AppendText(title + "\n");
        news.SelectionFont = new Font("Segoe UI", 10f);
        news.SelectionColor = Theme.Text;
        news.AppendText(body + "\n\n");
    }

    // ---- вход ----

    void LoadMe() {
        // Without a token it goes straight to the login view, but a pending auto-play is still
        // handled.
        if (String.IsNullOrEmpty(api.Token)) { Ui(delegate { ShowLoggedIn(null, null); }); MaybePlayOnStart(); return; }
        try {
            Dictionary<string, object> me = api.Call("/api/me", null);
            Ui(delegate { ShowLoggedIn(J.Str(me, "login"), J.Str(me, "character")); });
            ClientLogs.SendAsync(api, settings.GameDir, "start");       // работает ли у человека вообще
        } catch (ApiException e) {
            // A 401 drops the saved token. Other API errors show the login view but keep the
            // token. Non-API exceptions go up to the caller's handler.
            if (e.Status == 401) { api.Token = null; settings.SetToken(null); settings.Save(); }
            Ui(delegate { ShowLoggedIn(null, null); });
        }
        MaybePlayOnStart();
    }

    // Ярлык/«Играть»: после загрузки сразу запускаем игру.
    void MaybePlayOnStart() {
        if (!playOnStart) return;
        playOnStart = false;
        Ui(delegate { StartWork(true, false); });
    }

    /// <summary>
    /// Must run on the UI thread. An empty or null login means logged out.
    /// </summary>
    void ShowLoggedIn(string login, string character) {
        bool loggedIn = !String.IsNullOrEmpty(login);
        loginView.Visible = !loggedIn;
        accountView.Visible = loggedIn;
        AcceptButton = loggedIn ? (IButtonControl)playBtn : authBtn;
        if (loggedIn) { accLogin.Text = login;
                        accChar.Text = String.IsNullOrEmpty(character) ? "ещё не создан" : character; }
        // Фокус — в ближайшее пустое поле: Enter сразу отправляет форму.
        else if (loginBox.Text.Length == 0) loginBox.Focus(); else passBox.Focus();
    }

    /// <summary>
    /// Validation runs on the UI thread, and mismatched passwords are reported before empty fields.
    /// Field values are copied before the thread starts because the worker does not touch the
    /// controls.
    /// </summary>
    void DoAuth() {
        if (busy) return;
        string login = loginBox.Text.Trim();
        string pass = passBox.Text;
        if (registerMode && pass != pass2Box.Text) { authMsg.Text = "Пароли не совпадают"; return; }
        if (login.Length == 0 || pass.Length == 0) { authMsg.Text = "Введите логин и пароль"; return; }
        bool reg = registerMode;
        bool rem = remember.Checked;
        authMsg.ForeColor = Theme.Muted;
        authMsg.Text = reg ? "Создаю аккаунт…" : "Вхожу…";
        SetBusy(true);
        new Thread(delegate() {
            try {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["login"] = login;
                p["password"] = pass;
                Dictionary<string, object> r = api.Call(reg ? "/api/register" : "/api/login", p);
                api.Token = J.Str(r, "token");
                settings.Login = J.Str(r, "login");
                // The login is always saved, but the token is saved only when "remember" is
                // checked; otherwise the session lasts until the launcher exits.
                settings.SetToken(rem ? api.Token : null);
                settings.Save();
                Ui(delegate { passBox.Text = ""; pass2Box.Text = ""; authMsg.Text = ""; });
                // LoadMe runs on this worker and uses the new token to switch to the account view.
                LoadMe();
            } catch (Exception e) {
                Ui(delegate { authMsg.ForeColor = Theme.Bad; authMsg.Text = e.Message; });
            } finally {
                // The play button can request a pause during auth, so pausing is cleared here as
                // well.
                pausing = false;
                SetBusy(false);
            }
        }) { IsBackground = true }.Start();
    }

    void Logout() {
        // Сервер сбросит сессию, а сам выход не ждёт и не падает, если пропала связь.
        Api old = api;
        new Thread(delegate() {
            try { old.Call("/api/logout", new Dictionary<string, object>()); } catch (Exception) { }
        }) { IsBackground = true }.Start();
        api = new Api(settings.Site);
        settings.SetToken(null);
        settings.Save();
        ShowLoggedIn(null, null);
    }

    /// <summary>
    /// Must run on the UI thread (workers go through OnUi). It returns false on cancel and leaves
    /// the saved folder unchanged.
    /// </summary>
    bool ChooseFolder(bool forInstall) {
        using (FolderBrowserDialog d = new FolderBrowserDialog()) {
            d.Description = forInstall
                ? "Куда установить Club VelteRo? Выберите пустую папку (нужно много места)."
                : "Папка, где установлен Club VelteRo (в ней лежит Binaries\\Nurien.exe)";
            d.ShowNewFolderButton = true;
            if (!String.IsNullOrEmpty(settings.GameDir) && Directory.Exists(settings.GameDir)) d.SelectedPath = settings.GameDir;
            if (d.ShowDialog(this) != DialogResult.OK) return false;
            string p = d.SelectedPath;
            // Выбрали саму папку Binaries — берём её корень.
            if (Path.GetFileName(p).Equals("Binaries", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(Path.Combine(p, "Nurien.exe")))
                p = Path.GetDirectoryName(p);
            settings.GameDir = p;
            settings.Save();
            ShowFolder();
            return true;
        }
    }

    // Проверка и догрузка файлов → (запуск) на фоне; ошибки показываются в строке прогресса.
    void StartWork(bool launch, bool fullVerify) {
        // Guards run on the UI thread: an existing job, a missing token when launching, and a
        // running game each stop the start with a message.
        if (busy) return;
        if (launch && String.IsNullOrEmpty(api.Token)) { Error("Сначала войдите в аккаунт"); passBox.Focus(); return; }
        if (Self.GameRunning()) { Error("Игра уже запущена. Закройте её, чтобы обновить или перезапустить."); return; }
        SetBusy(true);
        new Thread(delegate() {
            // Only a run that finishes clears paused. A cancellation while pausing sets it, and a
            // cancellation caused by closing stays silent.
            try { Work(launch, fullVerify); paused = false; }
            catch (OperationCanceledException) {
                if (pausing && !closing) {
                    paused = true;
                    SetProgress("Пауза. Скачанное сохранено — «Продолжить» продолжит с того же места.", -1);
                }
            }
            catch (Exception e) { Error(e.Message); }
            finally { pausing = false; SetBusy(false); }
        }) { IsBackground = true }.Start();
    }

    // Модальные диалоги (папки/вопросы) — на UI-потоке, с возвратом значения; фоновый поток ждёт
    // ответа (Invoke возвращается, когда обработчик завершился).
    T OnUi<T>(Func<T> f) { T r = default(T); Invoke(new System.Action(delegate() { r = f(); })); return r; }

    void Work(bool launch, bool fullVerify) { Work(launch, fullVerify, false); }

    /// <summary>
    /// Works in stages: a quick version check, the manifest, the folder choice, the file update,
    /// and then the optional launch.
    /// </summary>
    void Work(bool launch, bool fullVerify, bool chooseNew) {
        string installed = null;
        bool current = false;
        // The quick path applies only when launching without full verification or a new folder and
        // the executable exists. If the server's release version equals the installed one, the
        // manifest is skipped. A failed version request leaves latest null, so the manifest path
        // runs.
        if (launch && !fullVerify && !chooseNew && !String.IsNullOrEmpty(settings.GameDir) &&
                File.Exists(Updater.SafeFull(settings.GameDir, "Binaries/Nurien.exe"))) {
            SetProgress("Проверяю версию игры…", 0);
            string latest = null;
            try { latest = J.Str(J.Obj(api.Call("/api/config", null), "release"), "version"); } catch (Exception) { }
            installed = Updater.InstalledVersion(settings.GameDir);
            current = !String.IsNullOrEmpty(latest) && latest == installed;
        }

        Manifest m = null;
        if (!current) {
            SetProgress("Получаю список файлов…", 0);
            try { m = Manifest.From(api.Call("/api/manifest", null)); lastManifest = m; }
            catch (ApiException e) { if (e.Status != 404) throw; /* выпуска нет — работаем как есть */ }
        }

        bool freshFull = false;
        // A folder is asked for when a new one is requested, none is saved, the saved one is gone,
        // or a patch manifest's executable is missing there. Full mode asks where to install and
        // counts as a fresh install; otherwise it asks for an existing install.
        if (chooseNew || String.IsNullOrEmpty(settings.GameDir) || !Directory.Exists(settings.GameDir) ||
                (m != null && m.Mode == "patch" && !File.Exists(Updater.SafeFull(settings.GameDir, m.Exe)))) {
            if (m != null && m.Mode == "full") {
                if (!OnUi(delegate { return ChooseFolder(true); })) { SetProgress("Папка игры не выбрана", 0); return; }
                freshFull = true;
            } else {
                if (!OnUi(delegate { return ChooseFolder(false); })) { SetProgress("Папка игры не выбрана", 0); return; }
            }
        }
        // A full manifest whose executable is absent also counts as a fresh install, which only
        // affects the final message.
        if (m != null && m.Mode == "full" && !File.Exists(Updater.SafeFull(settings.GameDir, m.Exe)))
            freshFull = true;

        int fetched = 0;
        string peerInfo = "";
        if (m != null) {
            Updater u = new Updater();
            u.Api = api;
            u.GameDir = settings.GameDir;
            u.Progress = SetProgress;
            // The updater gets a delegate that returns true once closing or pausing is set.
            u.Cancelled = delegate { return closing || pausing; };           // выход или пауза прекращают работу
            u.Peers = P2P.Fetch(api, settings.SeedId, m.Version);               // мирная раздача между лаунчерами
            u.RefreshPeers = delegate { return P2P.Fetch(api, settings.SeedId, m.Version); };   // свежие адреса — по ходу скачивания
            fetched = u.Run(m, fullVerify);
            // Peer bytes are shown in whole MiB by integer division: 5,000,000 bytes shows 4 MB,
            // and anything from 1 byte up to 1 MiB shows 0 MB.
            peerInfo = u.PeerBytes > 0 ? ", от игроков " + (u.PeerBytes / 1048576) + " МБ" : "";
            // The message is chosen in order: fresh install, then files updated, then files
            // already in order.
            SetProgress(freshFull ? "Игра установлена (версия " + m.Version + peerInfo + ")."
                : fetched > 0 ? "Обновлено файлов: " + fetched + " (версия " + m.Version + peerInfo + ")"
                : "Файлы игры в порядке (версия " + m.Version + ")", 1);
        } else {
            // m is null here either because the quick check found the version current or because
            // no release exists.
            SetProgress(current ? "Версия игры " + installed + " — последняя" : "Выпуск игры на сайте не опубликован — запускаю как есть", 1);
        }

        // Verification and installation stop here without launching.
        if (!launch) return;

        string exe = Updater.SafeFull(settings.GameDir, m != null ? m.Exe : "Binaries/Nurien.exe");
        if (!File.Exists(exe)) throw new ApiException("Не найден " + exe, 0);

        // The saved language is applied to the game folder before every launch.
        Installer.ForceLanguage(settings.GameDir, settings.Language);
        SetProgress("Получаю код входа…", 1);
        Dictionary<string, object> l;
        try { l = api.Call("/api/launch", new Dictionary<string, object>()); }
        catch (ApiException e) {
            // A rejected session drops the token, shows the login view and replaces the error with
            // a sign-in message.
            if (e.Status == 401) {
                api.Token = null; settings.SetToken(null); settings.Save();
                Ui(delegate { ShowLoggedIn(null, null); });
                throw new ApiException("Вход устарел — войдите снова", 401);
            }
            throw;
        }
        // The response's game_host goes to Hosts.ForThisMachine, with the loopback address used
        // when it has none.
        Hosts.ForThisMachine(J.Str(l, "game_host") ?? "127.0.0.1");
        // The arguments are a fixed prefix followed by the brand (with a fixed default), the code
        // and the login, separated by colons.
        string args = "fromVLauncher::" + (J.Str(l, "brand") ?? "VALOFE") + ":" + J.Str(l, "code") + ":" + J.Str(l, "login");
        // A failure to send logs cannot block the launch.
        try { ClientLogs.Send(api, settings.GameDir, "play"); } catch (Exception) { }
        SetProgress("Запускаю игру…", 1);
        Process game = Process.Start(new ProcessStartInfo(exe, args) {
            WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
        // Раздача без игры бессмысленна — «закрывать лаунчер» уступает: лаунчер сидит, пока играют.
        bool stay = !settings.CloseOnPlay || settings.Seed;
        if (stay) ClientLogs.AfterExit(game, api, settings.GameDir);   // что отвалилось — обратно на сервер
        SetProgress("Игра запущена. Приятной игры!", 1);
        if (settings.Seed) {
            // These sleeps run on the worker thread, not the UI thread, so the window stays
            // responsive while it waits.
            Thread.Sleep(2500);
            Ui(delegate { WindowState = FormWindowState.Minimized; });
        } else if (settings.CloseOnPlay) {
            Thread.Sleep(2500);
            // closing is set before Close so FormClosing does not turn the close into a hide to
            // the tray.
            Ui(delegate { closing = true; Close(); });
        }
    }

    /// <summary>
    /// A full manifest leads to Work with a new-folder request, which asks for an install location.
    /// Otherwise an existing folder is chosen first, then the files are checked without launching.
    /// Errors other than 404 are wrapped with a retry hint. Pause and error handling match
    /// StartWork.
    /// </summary>
    void StartInstall() {
        if (busy) return;
        if (Self.GameRunning()) { Error("Игра запущена. Закройте её перед установкой."); return; }
        SetBusy(true);
        new Thread(delegate() {
            try {
                Manifest m = null;
                try { m = Manifest.From(api.Call("/api/manifest", null)); }
                catch (ApiException e) {
                    if (e.Status != 404) throw new ApiException("Список файлов игры не загрузился — попробуйте ещё раз через пару минут. " + e.Message, e.Status);
                    // выпуска нет — работаем как есть
                }
                if (m != null && m.Mode == "full") { Work(false, false, true); return; }
                if (!OnUi(delegate { return ChooseFolder(false); })) { SetProgress("Папка игры не выбрана", 0); return; }
                Work(false, false);
            } catch (OperationCanceledException) {
                if (pausing && !closing) {
                    paused = true;
                    SetProgress("Пауза. Скачанное сохранено — «Продолжить» продолжит с того же места.", -1);
                }
            } catch (Exception e) { Error(e.Message); }
            finally { pausing = false; SetBusy(false); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Shows a modal box on the UI thread and returns the trimmed text on OK, or null if the box is
    /// closed any other way.
    /// </summary>
    string Prompt(string title, string hint) {
        using (Form f = new Form()) {
            f.Text = title;
            f.ClientSize = new Size(420, 130);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Theme.Bg; f.ForeColor = Theme.Text;
            f.Font = Font;
            Label l = new Label { Text = hint, Location = new Point(14, 12), AutoSize = true, ForeColor = Theme.Muted };
            TextBox b = new TextBox { Location = new Point(14, 40), Size = new Size(392, 26),
                BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            GradientButton ok = new GradientButton { Text = "OK", Location = new Point(306, 82),
                Size = new Size(100, 34), DialogResult = DialogResult.OK };
            f.Controls.AddRange(new Control[] { l, b, ok });
            f.AcceptButton = ok;
            return f.ShowDialog(this) == DialogResult.OK ? b.Text.Trim() : null;
        }
    }
}

}
