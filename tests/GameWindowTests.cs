/*
 * Drives a real GameWindow through its settings file, its F11 key filter, its toolbar and its
 * viewport arithmetic. Each window test shows the window through Show, which pumps the message
 * loop so start-up work has run before any assertion. The toolbar test points the static Program
 * server settings at a local ReplyServer through ServerTests.Use, so it shares that static state
 * with the server tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenvoVia.Tests
{
    public class GameWindowTests
    {
        [Fact]
        public void FullscreenAndQualityAreSavedAndRestored()
        {
            // A new file name per run keeps earlier runs from supplying saved settings, and the
            // finally block removes the file even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "display-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                using (var window = Show(path))
                {
                    window.SetFullscreen(true);
                    Assert.True(window.IsFullscreen);
                    Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);
                    window.SetFullscreenQuality(false);
                    // The file holds the mode on the first line and the quality on the second, and
                    // passing false to SetFullscreenQuality is stored as clear.
                    Assert.Equal("fullscreen\nclear", File.ReadAllText(path));
                }
                // A second window on the same file comes up fullscreen without being told to,
                // which shows the settings were read back.
                using (var window = Show(path))
                {
                    Assert.True(window.IsFullscreen);
                    window.SetFullscreen(false);
                    Assert.False(window.IsFullscreen);
                    // The quality written here comes from what the new window restored.
                    Assert.Equal("window\nclear", File.ReadAllText(path));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void F11AimedAtAChildWindowTogglesOncePerPress()
        {
            string path = Path.Combine(Path.GetTempPath(), "display-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                using (var window = Show(path))
                using (var other = new Form())
                {
                    // The key messages are addressed to the embedded browser's handle, not to the
                    // form, so the filter has to recognise keys aimed at its children.
                    IntPtr child = window.Controls.OfType<WebBrowser>().Single().Handle;
                    // Mono sets bit 30 of lParam on every key-down, as Windows does on auto-repeat.
                    Message down = Message.Create(child, 0x100, (IntPtr)Keys.F11, (IntPtr)0x405f0001);
                    // 0x100 and 0x101 are the Windows key-down and key-up messages; the up message
                    // also sets bit 31, and the message for the other form has bit 30 clear.
                    Message up = Message.Create(child, 0x101, (IntPtr)Keys.F11, (IntPtr)0xc05f0001);
                    Message elsewhere = Message.Create(other.Handle, 0x100, (IntPtr)Keys.F11, (IntPtr)0x005f0001);

                    // The first down toggles into fullscreen, a second down before any up is
                    // swallowed without toggling, the up re-arms the key, and the next down
                    // toggles back out.
                    Assert.True(window.PreFilterMessage(ref down));
                    Assert.True(window.IsFullscreen);
                    Assert.True(window.PreFilterMessage(ref down));
                    Assert.True(window.PreFilterMessage(ref up));
                    Assert.True(window.IsFullscreen);
                    Assert.True(window.PreFilterMessage(ref down));
                    Assert.False(window.IsFullscreen);
                    // A press aimed at another form is left unfiltered and changes nothing.
                    Assert.False(window.PreFilterMessage(ref elsewhere));
                    Assert.False(window.IsFullscreen);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ToolbarReloadsTheGameAndSwitchesAccountInFreshBrowsersThatKeepTheFocus()
        {
            // The health reply names the local play login mode, which the non-remote setup made by
            // Use accepts, so both reloads pass their health check.
            using (var server = new ReplyServer(Encoding.UTF8.GetBytes("{\"implementation\":\"go\",\"service\":\"ralrorex-phase-01\",\"login_mode\":\"localplay\"}")))
            using (var window = Show(Path.Combine(Path.GetTempPath(), "display-" + Guid.NewGuid().ToString("N") + ".txt")))
            {
                ServerTests.Use(server.Url, false);
                ToolStrip toolbar = window.Controls.OfType<ToolStrip>().Single();
                foreach (string button in new[] { "返回首页（F5）", "切换账号" })
                {
                    WebBrowser old = window.Controls.OfType<WebBrowser>().Single();
                    toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == button).PerformClick();
                    // Reloading checks the server's health first, on a pool thread.
                    for (int i = 0; i < 200 && !old.IsDisposed; i++)
                    {
                        // Pumping messages lets the work queued back from the pool thread run; the
                        // loop gives up after about two seconds.
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    Assert.True(old.IsDisposed);
                    // The replacement browser must end up holding the keyboard focus.
                    Assert.True(window.Controls.OfType<WebBrowser>().Single().Focused);
                }
                Assert.Equal(Program.WindowTitle, window.Text);
            }
        }

        [Fact]
        public void ViewportFitsThePageIntoTheArea()
        {
            // Enlarging: zoom 150, width rounds down, height rounds up, centred in the area.
            GameViewport large = GameViewport.Fit(new Rectangle(0, 28, 1500, 900), true);
            Assert.Equal(150, large.Zoom);
            // 1500 by 840 is the 1000 by 560 page at 150, and the 60 spare rows split 30 above and
            // 30 below, so the top is 28 + 30 = 58.
            Assert.Equal(new Rectangle(0, 58, 1500, 840), large.Bounds);
            // Window mode never enlarges past 100.
            Assert.Equal(new Rectangle(250, 170, 1000, 560), GameViewport.Fit(new Rectangle(0, 0, 1500, 900), false).Bounds);
            // 333x300 gives zoom 33: 330 wide and 184.8 rounded up to 185 high.
            Assert.Equal(new Rectangle(1, 57, 330, 185), GameViewport.Fit(new Rectangle(0, 0, 333, 300), false).Bounds);
            // Zoom is at least 10 and at most 1000.
            Assert.Equal(10, GameViewport.Fit(new Rectangle(0, 0, 50, 50), true).Zoom);
            Assert.Equal(1000, GameViewport.Fit(new Rectangle(0, 0, 20000, 20000), true).Zoom);
        }

        /// <summary>
        /// Creates and shows a window bound to the given settings file; the caller owns the window
        /// and disposes it.
        /// </summary>
        static GameWindow Show(string settingsPath)
        {
            var window = new GameWindow(settingsPath, false);
            window.Show();
            // Shown is raised after the first show, from the message loop.
            for (int i = 0; i < 20; i++)
                Application.DoEvents();
            return window;
        }
    }
}
