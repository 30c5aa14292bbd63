/*
 * Hosts the game page in an embedded WebBrowser inside a WinForms window, switching between a
 * bordered window and borderless fullscreen and scaling the page to fit. The constructor wires the
 * toolbar, a 100 ms display timer and a 3 s diagnostics timer; the Shown event restores saved
 * fullscreen and starts loading. LoadGame waits for the server, then NavigateFresh replaces the
 * browser control and navigates, and OnDocumentCompleted injects the viewport script and queues a
 * zoom. The display timer keeps retrying the zoom and quality scripts until they report success,
 * and reveals the toolbar on hover in fullscreen. Each mode or quality change is written back
 * through DisplayPreferences, and the disposed flag stops late callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

namespace ZenvoVia
{
    /// <summary>
    /// Also registered as an application message filter, so it sees keyboard messages for its own
    /// child controls before they are dispatched.
    /// </summary>
    internal sealed class GameWindow : Form, IMessageFilter
    {
        /// <summary>
        /// Not readonly because NavigateFresh disposes it and creates a new one for every fresh
        /// navigation.
        /// </summary>
        private WebBrowser browser;
        private readonly ToolStripButton reload;
        private readonly ToolStripButton fullscreenButton;
        private readonly ToolStripDropDownButton qualityButton;
        private readonly ToolStripMenuItem smoothQuality;
        private readonly ToolStripMenuItem clearQuality;
        private readonly ToolStrip toolbar;
        private readonly Timer displayTimer;
        private readonly Timer diagnostics;
        private readonly string displaySettingsPath;
        private readonly bool restoreFullscreen;
        /// <summary>
        /// Bounds saved just before entering fullscreen, so leaving fullscreen can put the window
        /// back where it was.
        /// </summary>
        private Rectangle windowBounds;
        private GameViewport viewport;
        private bool fullscreen;
        /// <summary>
        /// Re-entrancy guard for SetFullscreen; OnResize also checks it so the many resizes during
        /// a mode switch do not each relayout and queue a zoom.
        /// </summary>
        private bool changingDisplay;
        /// <summary>
        /// Counts zoom script attempts since the last QueueZoom; ApplyZoom gives up after 15, about
        /// 1.5 s of 100 ms ticks.
        /// </summary>
        private int zoomAttempts;
        /// <summary>
        /// The fullscreen toolbar stays visible until this UTC time, so it lingers briefly after
        /// the cursor leaves the top edge.
        /// </summary>
        private DateTime toolbarShownUntil;
        /// <summary>
        /// Throttles ApplyDisplayQuality to at most once a second from the timer; setting it to
        /// MinValue forces the next tick to run it.
        /// </summary>
        private DateTime nextQualityCheck;
        private bool smoothFullscreen;
        /// <summary>
        /// True until the quality script reports success, so a quality change keeps being retried
        /// even after fullscreen has been left.
        /// </summary>
        private bool qualityRestorePending;
        private bool connecting;
        private bool disposed;
        private bool zoomPending;
        /// <summary>
        /// True between an F11 key-down and its key-up, so auto-repeat does not toggle the mode
        /// again.
        /// </summary>
        private bool f11Down;

        /// <summary>
        /// Uses the stored preferences for the service origin and connects automatically once the
        /// window is shown.
        /// </summary>
        internal GameWindow() : this(DisplayPreferences.ForOrigin(Program.ServiceUrl), true)
        {
        }

        /// <summary>
        /// settingsPath is both read here and written on every display change; autoConnect decides
        /// whether Shown starts LoadGame.
        /// </summary>
        internal GameWindow(string settingsPath, bool autoConnect)
        {
            reload = new ToolStripButton("返回首页（F5）");
            fullscreenButton = new ToolStripButton("全屏（F11）");
            qualityButton = new ToolStripDropDownButton();
            smoothQuality = new ToolStripMenuItem("流畅（推荐多人战斗）");
            clearQuality = new ToolStripMenuItem("清晰（保留边缘平滑）");
            displayTimer = new Timer();
            diagnostics = new Timer();

            displaySettingsPath = settingsPath;
            // Only the saved fullscreen state at start-up; it is applied once in Shown, not kept
            // in sync later.
            restoreFullscreen = DisplayPreferences.Read(settingsPath);
            smoothFullscreen = DisplayPreferences.SmoothFullscreen(settingsPath);

            Text = Program.WindowTitle;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(GameViewport.Width, 588);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black;

            // Docking is off because LayoutViewport places the toolbar by hand over the top 28
            // pixels, which lets it float over the page in fullscreen.
            toolbar = new ToolStrip
            {
                AutoSize = false,
                Height = 28,
                GripStyle = ToolStripGripStyle.Hidden,
                Dock = DockStyle.None,
                TabStop = false
            };

            var switchAccount = new ToolStripButton("切换账号");
            // Switching account goes through NavigateFresh directly, without waiting for the
            // server the way LoadGame does.
            switchAccount.Click += (sender, args) => NavigateFresh("/player.html");
            reload.Click += async (sender, args) => await LoadGame();
            fullscreenButton.Click += (sender, args) => SetFullscreen(!fullscreen);
            smoothQuality.Click += (sender, args) => SetFullscreenQuality(true);
            clearQuality.Click += (sender, args) => SetFullscreenQuality(false);

            qualityButton.DropDownItems.Add(smoothQuality);
            qualityButton.DropDownItems.Add(clearQuality);
            qualityButton.ToolTipText = "流畅降低全屏绘制开销；清晰保留边缘平滑，但多人特效较多时可能变慢。窗口模式保留原画质。";
            UpdateQualityLabel();

            toolbar.Items.Add(reload);
            toolbar.Items.Add(switchAccount);
            toolbar.Items.Add(fullscreenButton);
            toolbar.Items.Add(qualityButton);
            Controls.Add(toolbar);

            // The browser is added after the toolbar, and CreateBrowser brings the toolbar back to
            // the front so the browser does not cover it.
            CreateBrowser();
            Application.AddMessageFilter(this);

            // Fit and fullscreen are deferred to Shown because they need a created handle and the
            // real screen the window opened on.
            Shown += async (sender, args) =>
            {
                if (!fullscreen)
                    FitWindowToScreen();
                if (restoreFullscreen)
                    SetFullscreen(true);
                displayTimer.Start();
                if (autoConnect)
                    await LoadGame();
            };

            displayTimer.Interval = 100;
            // Runs every 100 ms on the UI thread: retries a pending zoom once a document exists,
            // retries quality at most once a second, and updates fullscreen toolbar visibility.
            displayTimer.Tick += (sender, args) =>
            {
                if (zoomPending && browser != null && browser.Document != null)
                    ApplyZoom();
                if ((fullscreen || qualityRestorePending) && DateTime.UtcNow >= nextQualityCheck)
                    ApplyDisplayQuality();
                UpdateFullscreenToolbar();
            };

            diagnostics.Interval = 3000;
            diagnostics.Tick += (sender, args) => SaveDiagnostics();

            LayoutViewport();
        }

        /// <summary>
        /// Builds a browser with menus, shortcuts, script errors and pop-up windows turned off, and
        /// exposes a LoginMemory object to page scripts.
        /// </summary>
        private void CreateBrowser()
        {
            browser = new WebBrowser();
            browser.Dock = DockStyle.None;
            browser.ScrollBarsEnabled = false;
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.WebBrowserShortcutsEnabled = false;
            browser.ScriptErrorsSuppressed = true;
            browser.ObjectForScripting = new LoginMemory(browser, Program.ServiceUrl);
            browser.Navigating += OnNavigating;
            browser.NewWindow += (sender, e) => e.Cancel = true;
            browser.DocumentCompleted += OnDocumentCompleted;
            Controls.Add(browser);
            // Needed on every new browser, because Controls.Add would otherwise leave the browser
            // above the toolbar.
            toolbar.BringToFront();
            LayoutViewport();
        }

        internal bool IsFullscreen
        {
            get { return fullscreen; }
        }

        /// <summary>
        /// Does nothing while disposed, while a switch is already under way, or if the window is
        /// already in the requested mode.
        /// </summary>
        internal void SetFullscreen(bool enabled)
        {
            if (disposed || changingDisplay || fullscreen == enabled)
                return;

            changingDisplay = true;
            try
            {
                SuspendLayout();
                if (enabled)
                {
                    // Bounds are saved before the border is removed, so they still include the
                    // window frame when restored.
                    windowBounds = Bounds;
                    Rectangle screenBounds = Screen.FromControl(this).Bounds;
                    fullscreen = true;
                    // Forced to Normal so that setting Bounds to the whole screen takes effect
                    // rather than a maximized size.
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.None;
                    Bounds = screenBounds;
                    toolbar.Visible = false;
                }
                else
                {
                    fullscreen = false;
                    FormBorderStyle = FormBorderStyle.FixedSingle;
                    WindowState = FormWindowState.Normal;
                    Bounds = windowBounds;
                    // Restored bounds may no longer fit if the screen changed while in fullscreen,
                    // so they are clamped to the working area again.
                    FitWindowToScreen();
                    toolbar.Visible = true;
                }
                fullscreenButton.Text = fullscreen ? "退出全屏（F11）" : "全屏（F11）";
                // Layout is resumed without an immediate pass; LayoutViewport then positions
                // browser and toolbar once for the final size.
                ResumeLayout(false);
                LayoutViewport();
                QueueZoom();
                qualityRestorePending = true;
                // The page needs a new quality setting for the new mode, so the throttle is
                // cleared and the script runs right away as well as on later ticks.
                nextQualityCheck = DateTime.MinValue;
                ApplyDisplayQuality();
                DisplayPreferences.Write(displaySettingsPath, fullscreen, smoothFullscreen);
                browser.Focus();
                Program.Log("display-mode", fullscreen ? "fullscreen" : "window");
            }
            finally
            {
                changingDisplay = false;
            }
        }

        /// <summary>
        /// Shrinks the client area to fit the screen's working area, capped at the game size and at
        /// least 100 pixels, then clamps the position on screen. For example, a working area 728
        /// high with a 39 pixel frame gives a client height of min(588, 689) = 588; with Left 1000,
        /// Width 1016 and area.Right 1366, Left becomes max(0, min(1000, 350)) = 350.
        /// </summary>
        private void FitWindowToScreen()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            int frameWidth = Width - ClientSize.Width;
            int frameHeight = Height - ClientSize.Height;
            ClientSize = new Size(
                Math.Min(GameViewport.Width, Math.Max(100, area.Width - frameWidth)),
                Math.Min(588, Math.Max(100, area.Height - frameHeight)));
            Location = new Point(
                Math.Max(area.Left, Math.Min(Left, area.Right - Width)),
                Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
        }

        /// <summary>
        /// Skipped while minimized, because the client rectangle is then empty and would produce a
        /// useless viewport.
        /// </summary>
        private void LayoutViewport()
        {
            if (browser == null || toolbar == null || disposed || WindowState == FormWindowState.Minimized)
                return;

            Rectangle area = ClientRectangle;
            if (!fullscreen)
            {
                // In window mode the page sits below the toolbar; in fullscreen it uses the whole
                // client area and the toolbar overlays it.
                area.Y += toolbar.Height;
                area.Height -= toolbar.Height;
            }
            viewport = GameViewport.Fit(area, fullscreen);
            browser.Bounds = viewport.Bounds;
            toolbar.Bounds = new Rectangle(0, 0, ClientSize.Width, 28);
            toolbar.BringToFront();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (!changingDisplay)
            {
                LayoutViewport();
                QueueZoom();
            }
        }

        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            // 0x7E is the Win32 display-change message; the layout is redone later through
            // BeginInvoke, after this message has been handled.
            if (message.Msg == 0x7E && IsHandleCreated && !disposed)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    // By the time the queued call runs the form may already have been disposed.
                    if (disposed)
                        return;
                    if (fullscreen)
                        Bounds = Screen.FromControl(this).Bounds;
                    else
                        FitWindowToScreen();
                    LayoutViewport();
                    QueueZoom();
                }));
            }
        }

        /// <summary>
        /// Only marks the zoom as pending; the display timer does the work once the document
        /// exists, retrying up to 15 times.
        /// </summary>
        private void QueueZoom()
        {
            zoomAttempts = 0;
            zoomPending = true;
        }

        /// <summary>
        /// Saves the choice at once; in window mode the script restores the page's own quality, so
        /// the choice only matters in fullscreen.
        /// </summary>
        internal void SetFullscreenQuality(bool smooth)
        {
            smoothFullscreen = smooth;
            UpdateQualityLabel();
            qualityRestorePending = true;
            ApplyDisplayQuality();
            DisplayPreferences.Write(displaySettingsPath, fullscreen, smoothFullscreen);
        }

        private void UpdateQualityLabel()
        {
            qualityButton.Text = smoothFullscreen ? "全屏画质：流畅" : "全屏画质：清晰";
            smoothQuality.Checked = smoothFullscreen;
            clearQuality.Checked = !smoothFullscreen;
        }

        /// <summary>
        /// Sets the throttle first, so a missing document or a failed script still waits a second
        /// before the timer retries.
        /// </summary>
        private void ApplyDisplayQuality()
        {
            nextQualityCheck = DateTime.UtcNow.AddSeconds(1);
            if (browser == null || browser.Document == null || disposed)
                return;

            try
            {
                // Low quality is applied only in fullscreen with smooth chosen; every other case
                // restores the quality that was saved in the data attribute.
                bool smooth = fullscreen && smoothFullscreen;
                // The script looks for the Loading element in the game iframe or the page itself,
                // and reports true if there is none. It returns false on an unrecognised Quality2
                // value, which keeps the retry going, and otherwise saves or restores the original
                // quality.
                object result = browser.Document.InvokeScript("eval", new object[]
                {
                    "(function(){var f=document.getElementById('game'),d=f?f.contentWindow.document:document,p=d.getElementById('Loading');if(!p)return true;var q=String(p.Quality2).toLowerCase(),old=p.getAttribute('data-ralrorex-window-quality');if(!/^(low|medium|high|best|8x8|8x8linear|16x16|16x16linear)$/.test(q))return false;"
                    + (smooth
                        ? "if(!old){p.setAttribute('data-ralrorex-window-quality',q);}if(q!=='low')p.Quality2='low';"
                        : "if(old){if(q!==old)p.Quality2=old;p.removeAttribute('data-ralrorex-window-quality');}")
                    + "return true;})()"
                });
                // Only an explicit true ends the retries; a null or non-boolean result leaves
                // qualityRestorePending set.
                if (result is bool && (bool)result)
                    qualityRestorePending = false;
            }
            catch (COMException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// In fullscreen the toolbar appears when the cursor touches the top 3 pixels, stays while
        /// the cursor is over it, and hides 900 ms after it leaves.
        /// </summary>
        private void UpdateFullscreenToolbar()
        {
            if (!fullscreen || !Visible || WindowState == FormWindowState.Minimized)
                return;

            Point cursor = PointToClient(Cursor.Position);
            bool inside = ClientRectangle.Contains(cursor);
            if (ContainsFocus && inside && (cursor.Y < 3 || (toolbar.Visible && cursor.Y < toolbar.Height)))
                toolbarShownUntil = DateTime.UtcNow.AddMilliseconds(900);

            // An open quality drop-down keeps the toolbar shown even if the cursor moves away, so
            // the menu is not pulled out from under the user.
            bool show = qualityButton.DropDown.Visible || (ContainsFocus && DateTime.UtcNow < toolbarShownUntil);
            if (toolbar.Visible != show)
            {
                toolbar.Visible = show;
                if (show)
                    toolbar.BringToFront();
            }
        }

        /// <summary>
        /// Handles F11 key messages for this form and any of its child controls before they are
        /// dispatched, and returns true to swallow both the key-down and the key-up.
        /// </summary>
        public bool PreFilterMessage(ref Message message)
        {
            if (disposed || !IsHandleCreated || (message.HWnd != Handle && !Contains(FromChildHandle(message.HWnd))))
                return false;

            // 0x100 and 0x101 are the Win32 key-down and key-up messages.
            if (message.Msg == 0x100 || message.Msg == 0x101)
            {
                if (message.WParam.ToInt32() == (int)Keys.F11 && ModifierKeys == Keys.None)
                {
                    // Auto-repeat sends key-downs without key-ups between them. Holding F11
                    // therefore toggles only once.
                    if (message.Msg == 0x100 && !f11Down)
                        SetFullscreen(!fullscreen);
                    // A key-down sets the flag and the matching key-up clears it.
                    f11Down = message.Msg == 0x100;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the browser control entirely instead of reusing it. The old control's handlers
        /// are removed first, so any late events it raises can no longer reach this form.
        /// </summary>
        private void NavigateFresh(string path)
        {
            if (disposed)
                return;

            // Diagnostics and zoom are paused until the new page completes; OnDocumentCompleted
            // restarts them.
            diagnostics.Stop();
            zoomPending = false;
            WebBrowser old = browser;
            if (old != null)
            {
                old.Navigating -= OnNavigating;
                old.DocumentCompleted -= OnDocumentCompleted;
                old.ObjectForScripting = null;
                old.Stop();
                Controls.Remove(old);
                old.Dispose();
            }
            CreateBrowser();
            // The old browser took the keyboard focus with it, so F5, F11 and the fullscreen
            // toolbar need it back before the page can load.
            browser.Focus();
            browser.Navigate(Program.ServiceUrl + path);
        }

        /// <summary>
        /// The connecting flag drops overlapping calls from F5, the toolbar and Shown, and the
        /// reload button stays disabled until the attempt ends.
        /// </summary>
        private async Task LoadGame()
        {
            if (connecting || disposed)
                return;

            connecting = true;
            reload.Enabled = false;
            Text = "神将世界 · 正在连接服务器";
            try
            {
                await Program.EnsureServer();
                // The window may have closed while waiting for the server.
                if (!disposed)
                {
                    NavigateFresh(Program.GamePath);
                    Text = Program.WindowTitle;
                }
            }
            catch (Exception e)
            {
                Program.Log("load-error", e.ToString());
                if (!disposed)
                {
                    Text = "神将世界 · 连接失败";
                    MessageBox.Show(this, e.Message, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            finally
            {
                connecting = false;
                if (!disposed)
                    reload.Enabled = true;
            }
        }

        /// <summary>
        /// Allows only URLs with the service's scheme, host (case-insensitive) and port, plus
        /// about:blank; for example an https link is cancelled if the service uses http, even on
        /// the same host.
        /// </summary>
        private void OnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url.AbsoluteUri == "about:blank")
                return;

            var service = new Uri(Program.ServiceUrl);
            if (e.Url.Scheme != service.Scheme
                || !string.Equals(e.Url.Host, service.Host, StringComparison.OrdinalIgnoreCase)
                || e.Url.Port != service.Port)
            {
                e.Cancel = true;
                // Only the part up to the path is logged, so query strings are left out of the
                // log.
                Program.Log("navigation-blocked", e.Url.GetLeftPart(UriPartial.Path));
            }
        }

        private void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Ignores events from a replaced browser and completions whose URL differs from the
            // top-level page, such as those of frames.
            if (sender != browser || e.Url != browser.Url || browser.Document == null)
                return;

            QueueZoom();
            // A new page has no quality state yet, so the next timer tick runs the quality script
            // immediately.
            nextQualityCheck = DateTime.MinValue;
            try
            {
                browser.Document.InvokeScript("eval", new object[]
                {
                    Program.ViewportScript
                });
                // The login page gets an extra call to its ralrorexPasswordMemoryReady hook, if
                // that hook is defined.
                if (e.Url.AbsolutePath == "/player.html")
                {
                    browser.Document.InvokeScript("eval", new object[]
                    {
                        "if(window.ralrorexPasswordMemoryReady) window.ralrorexPasswordMemoryReady();"
                    });
                }
                browser.Focus();
            }
            catch (Exception ex)
            {
                Program.Log("viewport-error", ex.Message);
            }
            // Both timers are started even if the scripts failed, so zoom and quality are still
            // retried.
            diagnostics.Start();
            displayTimer.Start();
            SaveDiagnostics();
        }

        /// <summary>
        /// Applies the viewport script and a CSS zoom of min(innerWidth/1000, innerHeight/560); for
        /// a 1920x1080 inner size that is min(1.92, 1.93) = 1.92. It stops once ViewportMatches
        /// confirms the result, or after 15 attempts.
        /// </summary>
        private void ApplyZoom()
        {
            if (viewport == null || browser.Document == null || browser.IsDisposed)
                return;

            if (ViewportMatches())
            {
                zoomPending = false;
                return;
            }

            zoomAttempts++;
            try
            {
                browser.Document.InvokeScript("eval", new object[]
                {
                    Program.ViewportScript + "document.body.style.zoom=Math.min(window.innerWidth/1000,window.innerHeight/560);"
                });
            }
            catch (Exception e)
            {
                // Logged only on the first attempt, so one failure is not repeated up to 15 times
                // in the log.
                if (zoomAttempts == 1)
                    Program.Log("zoom-error", e.Message);
            }

            if (ViewportMatches())
            {
                zoomPending = false;
                Program.Log("zoom", viewport.Zoom + "%; logical viewport verified");
                return;
            }

            if (zoomAttempts >= 15)
            {
                zoomPending = false;
                Program.Log("zoom-failed", viewport.Zoom + "%; " + browser.ClientSize);
                // If the page cannot be fitted to the fullscreen viewport, the window falls back
                // to window mode.
                if (fullscreen)
                    SetFullscreen(false);
            }
        }

        /// <summary>
        /// Needs both the page body within 2 pixels of the inner window size and the browser
        /// control at exactly the size the viewport asked for.
        /// </summary>
        private bool ViewportMatches()
        {
            try
            {
                object result = browser.Document.InvokeScript("eval", new object[]
                {
                    "(function(){if(!document.body)return false;var r=document.body.getBoundingClientRect();return Math.abs(r.width-window.innerWidth)<=2 && Math.abs(r.height-window.innerHeight)<=2;})()"
                });
                return result is bool && (bool)result && browser.ClientSize == viewport.Bounds.Size;
            }
            catch (COMException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites last-status.json on each run, so the file only ever holds the latest snapshot
        /// of browser, display and plugin state.
        /// </summary>
        private void SaveDiagnostics()
        {
            if (disposed || browser.Document == null)
                return;

            try
            {
                // Collects size, load progress, version and quality for every object element in
                // the game iframe or page, each read in its own try so one failure does not drop
                // the rest.
                string page = browser.Document.InvokeScript("eval", new object[]
                {
                    "(function(){var a=[],f=document.getElementById('game'),w=f?f.contentWindow:window,d=w.document,ps=d.getElementsByTagName('object');for(var i=0;i<ps.length;i++){var p=ps[i],v={id:p.id,width:p.clientWidth,height:p.clientHeight};try{v.loaded=p.PercentLoaded();}catch(e){}try{v.version=p.GetVariable('$version');}catch(e){}try{v.quality=p.Quality2;}catch(e){}a.push(v);}return JSON.stringify({documentMode:d.documentMode,width:w.innerWidth,height:w.innerHeight,path:w.location.pathname,iframe:w!==window,objects:a});})()"
                }) as string;

                var activeX = new List<string>();
                // Lists the loaded .ocx modules, so the snapshot shows which ActiveX controls are
                // actually in the process.
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (module.ModuleName.EndsWith(".ocx", StringComparison.OrdinalIgnoreCase))
                        activeX.Add(module.FileName);
                }

                var status = new Dictionary<string, object>
                {
                    { "observed_at", DateTimeOffset.Now.ToString("o") },
                    { "process_id", Process.GetCurrentProcess().Id },
                    { "client_width", browser.ClientSize.Width },
                    { "client_height", browser.ClientSize.Height },
                    { "fullscreen", fullscreen },
                    { "zoom_percent", viewport == null ? 100 : viewport.Zoom },
                    { "fullscreen_quality", smoothFullscreen ? "smooth" : "clear" },
                    { "monitor", Screen.FromControl(this).DeviceName },
                    { "loaded_activex", activeX },
                    { "page", page == null ? null : Program.Json.DeserializeObject(page) }
                };
                File.WriteAllText(
                    Path.Combine(Program.LogDirectory, "last-status.json"),
                    Program.Json.Serialize(status),
                    new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Program.Log("diagnostic-error", e.Message);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F11)
            {
                SetFullscreen(!fullscreen);
                return true;
            }
            if (keyData == Keys.F5)
            {
                // Goes through the button, so the reload stays blocked while the button is
                // disabled during a connect.
                reload.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // Set before anything else, so timer ticks, queued BeginInvoke calls and a pending
            // LoadGame that run afterwards all return early.
            disposed = true;
            if (disposing)
            {
                Application.RemoveMessageFilter(this);
                displayTimer.Dispose();
                diagnostics.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
