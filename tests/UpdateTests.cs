/*
 * Covers the client self-update path: parsing the announced update, deciding whether it applies,
 * downloading and verifying the build, swapping the executable with a rollback, and the helper and
 * cleanup command lines. An announcement is judged against Origin, and a download must match the
 * announced size and SHA-256. The helper test runs the built executable, which waits for the old
 * process to exit, swaps the file and starts a client that deletes the helper copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenvoVia.Tests
{
    public class UpdateTests
    {
        static readonly Uri Origin = new Uri("https://localhost:8443");
        /// <summary>
        /// Sixty-four lowercase hex digits, the valid shape of a hash; the tests alter it to make
        /// invalid ones.
        /// </summary>
        static readonly string Sha = new string('a', 64);

        [Fact]
        public void ParseUpdateAcceptsOnlyAValidBuildOnTheSameOrigin()
        {
            Assert.Equal("1.0.1", Parse("1.0.1", "/client/ShenjiangClient.exe", Sha, 46080).version);
            // Refused in turn: an empty version, an empty url, a 63-digit hash, a non-hex hash,
            // size zero, and a size one byte over 64 MiB.
            foreach (var invalid in new[] { Json("", "/c.exe", Sha, 1), Json("1", "", Sha, 1), Json("1", "/c.exe", Sha.Substring(1), 1), Json("1", "/c.exe", new string('g', 64), 1), Json("1", "/c.exe", Sha, 0), Json("1", "/c.exe", Sha, 64L * 1024 * 1024 + 1) })
                Assert.Contains("无效的客户端更新信息", Assert.Throws<InvalidOperationException>(() => Program.ClientUpdater.ParseUpdate(invalid, Origin)).Message);
            // Addresses must stay on Origin: plain http, another host, user info in the authority
            // and a fragment are all refused.
            foreach (var url in new[] { "http://localhost:8443/c.exe", "https://example.org:8443/c.exe", "https://user@localhost:8443/c.exe", "/c.exe#part" })
                Assert.Contains("客户端更新地址无效", Assert.Throws<InvalidOperationException>(() => Parse("1", url, Sha, 1)).Message);
            // Valid fields padded with 16384 extra spaces still fail, so the reply length is
            // capped on its own.
            Assert.Contains("过大", Assert.Throws<InvalidOperationException>(() => Program.ClientUpdater.ParseUpdate(Json("1", "/c.exe", Sha, 1) + new string(' ', 16384), Origin)).Message);
        }

        [Fact]
        public void AnUpdateIsNeededOnlyWhenVersionAndHashBothDiffer()
        {
            var info = Parse("1.0.1", "/c.exe", Sha, 1);
            // The arguments are the announcement, the running version and the running hash; 1.0.0
            // with a hash of b digits differs in both, so an update is due.
            Assert.True(Program.ClientUpdater.NeedsUpdate(info, "1.0.0", new string('b', 64)));
            Assert.False(Program.ClientUpdater.NeedsUpdate(info, "1.0.1", new string('b', 64)));
            // The hash comparison ignores case, so the upper-case copy of Sha counts as the same
            // build.
            Assert.False(Program.ClientUpdater.NeedsUpdate(info, "1.0.0", Sha.ToUpperInvariant()));
        }

        [Fact]
        public void DownloadChecksTheAnnouncedSizeAndHash()
        {
            byte[] build = Encoding.UTF8.GetBytes("the newer client build");
            string hash;
            using (var sha = SHA256.Create())
                hash = string.Concat(sha.ComputeHash(build).Select(b => b.ToString("x2")));
            string path = Path.GetTempFileName();
            using (var server = new ReplyServer(build))
            {
                var url = new Uri(server.Url + "/client/ShenjiangClient.exe");
                Program.ClientUpdater.Download(url, path, build.Length, hash);
                Assert.Equal(build, File.ReadAllBytes(path));
                // A size one byte short or one byte long is refused, as is the correct size with a
                // different hash.
                Assert.Contains("大小不正确", Assert.Throws<InvalidOperationException>(() => Program.ClientUpdater.Download(url, path, build.Length - 1, hash)).Message);
                Assert.Contains("大小不正确", Assert.Throws<InvalidOperationException>(() => Program.ClientUpdater.Download(url, path, build.Length + 1, hash)).Message);
                Assert.Contains("校验失败", Assert.Throws<InvalidOperationException>(() => Program.ClientUpdater.Download(url, path, build.Length, Sha)).Message);
            }
            File.Delete(path);
        }

        [Fact]
        public void AFailedRestartPutsTheOldClientBack()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"))).FullName;
            string source = Path.Combine(folder, "download.exe"), target = Path.Combine(folder, "ShenjiangClient.exe");
            File.WriteAllText(source, "new");
            File.WriteAllText(target, "old");
            string backup = null;
            // The callback receives the backup path, which still holds the old client after the
            // new one is in place.
            Program.ClientUpdater.ReplaceAndRestart(source, target, saved => backup = saved);
            Assert.Equal("new", File.ReadAllText(target));
            Assert.Equal("old", File.ReadAllText(backup));

            File.WriteAllText(target, "old");
            // When the restart callback throws, the exception reaches the caller and the old
            // client is put back.
            Assert.Throws<IOException>(() => Program.ClientUpdater.ReplaceAndRestart(source, target, saved => { throw new IOException("no restart"); }));
            Assert.Equal("old", File.ReadAllText(target));
            // Afterwards the folder holds exactly the first backup, the download and the restored
            // target.
            Assert.Equal(new[] { backup, source, target }.OrderBy(name => name), Directory.GetFiles(folder).OrderBy(name => name));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TheHelperSwapsInTheNewBuildOnceTheOldClientExitsAndTheNewOneCleansUp()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"))).FullName, target = Path.Combine(folder, "ShenjiangClient.exe");
            // The helper is a copy of the built executable in the temp folder under the name
            // prefix that cleanup accepts, and a sleep process plays the old client whose exit the
            // helper waits for.
            string build = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShenjiangClient.exe"), temporary = Temporary("ShenjiangClient-");
            File.Copy(build, temporary, true);
            File.WriteAllText(target, "old client");
            using (var old = Process.Start("sleep", "1"))
            {
                // Without a display the restarted client ends once it has cleaned up.
                var helper = new ProcessStartInfo(temporary, "--apply-update \"" + target + "\" " + old.Id) { UseShellExecute = false };
                helper.EnvironmentVariables.Remove("DISPLAY");
                using (var process = Process.Start(helper))
                    Assert.True(process.WaitForExit(20000));
                Assert.True(old.HasExited);
            }
            // The restarted client deletes the helper copy itself, and the test waits up to ten
            // seconds for that.
            for (int i = 0; i < 100 && File.Exists(temporary); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(temporary));
            Assert.Equal(File.ReadAllBytes(build), File.ReadAllBytes(target));
            Assert.Equal(new[] { target }, Directory.GetFiles(folder));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CleanupDeletesOnlyTheHelpersTempFileAndThisClientsBackup()
        {
            string guid = Guid.NewGuid().ToString("N"), backup = Application.ExecutablePath + ".old-" + guid;
            string elsewhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShenjiangClient-" + guid + ".exe");
            // Each pair is refused: a temp file with another prefix, a file outside the temp
            // folder, a backup name that is not exactly this executable's, and a backup in the
            // temp folder instead of beside the executable.
            var refused = new[]
            {
                new[] { Temporary("Other-"), backup },
                new[] { elsewhere, backup },
                new[] { Temporary("ShenjiangClient-"), backup + "x" },
                new[] { Temporary("ShenjiangClient-"), Path.Combine(Path.GetTempPath(), "ShenjiangClient.exe.old-" + guid) }
            };
            Directory.CreateDirectory(Path.GetDirectoryName(elsewhere));
            File.WriteAllText(elsewhere, "");
            foreach (var files in refused)
            {
                // A cleanup call returns false, and when it is refused the first file stays in
                // place.
                Assert.False(Program.ClientUpdater.HandleCommandLine(new[] { "--cleanup-update", files[0], files[1] }));
                Assert.True(File.Exists(files[0]));
                File.Delete(files[0]);
            }
            string temporary = Temporary("ShenjiangClient-");
            Assert.False(Program.ClientUpdater.HandleCommandLine(new[] { "--cleanup-update", temporary, backup }));
            Assert.False(File.Exists(temporary));
            // A helper call whose process id does not parse ends the helper without starting the game.
            Assert.True(Program.ClientUpdater.HandleCommandLine(new[] { "--apply-update", temporary, "x" }));
        }

        /// <summary>
        /// Creates an empty .exe with the given prefix and a unique name in the temp folder, and
        /// returns its path.
        /// </summary>
        static string Temporary(string prefix)
        {
            string path = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(path, "");
            return path;
        }

        static Program.ClientUpdater.UpdateInfo Parse(string version, string url, string sha256, long size)
        {
            return Program.ClientUpdater.ParseUpdate(Json(version, url, sha256, size), Origin);
        }

        static string Json(string version, string url, string sha256, long size)
        {
            return "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha256 + "\",\"size\":" + size + "}";
        }
    }
}
