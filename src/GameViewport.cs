/*
 * Fits a fixed 1000x560 game surface, scaled and centered, into an available rectangle, and keeps
 * per-origin display preferences in a small text file under local application data. The file's
 * first line selects fullscreen or window and its second line selects smooth or clear; Write
 * produces both lines and the two readers parse them.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace ZenvoVia
{
    sealed class GameViewport
    {
        internal const int Width = 1000;
        internal const int Height = 560;
        internal readonly int Zoom; internal readonly Rectangle Bounds;
        GameViewport(int zoom, Rectangle bounds) { Zoom = zoom; Bounds = bounds; }
        internal static GameViewport Fit(Rectangle area, bool enlarge)
        {
            // Zoom is a percentage, the smaller of the two axis ratios, clamped to 10–100, or to
            // 10–1000 when enlarging. For example, a 1500x700 area gives min(150, 125) = 125,
            // which is capped at 100 without enlarge.
            int zoom = Math.Min(area.Width * 100 / Width, area.Height * 100 / Height); zoom = Math.Max(10, Math.Min(enlarge ? 1000 : 100, zoom));
            // Width truncates while height rounds up, so at zoom 125 the result is 1250x700.
            int width = Width * zoom / 100, height = (int)Math.Ceiling(Height * zoom / 100.0);
            return new GameViewport(zoom, new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
        }
    }
    static class DisplayPreferences
    {
        internal static string ForOrigin(string origin)
        {
            using (var sha = SHA256.Create()) {
                // Only the scheme, host and port are kept, lowercased, so every path on one origin
                // maps to the same file.
                var digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(new Uri(origin).GetLeftPart(UriPartial.Authority).ToLowerInvariant()))).Replace("-", "");
                // The first 24 hex characters of the digest name the file.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadetiaClient", "display-" + digest.Substring(0, 24) + ".txt");
            }
        }
        internal static bool Read(string path)
        {
            try { return File.Exists(path) && File.ReadAllText(path).Split('\n')[0].Trim() == "fullscreen"; }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        internal static bool SmoothFullscreen(string path)
        {
            // A missing file throws FileNotFoundException, an IOException, so it yields smooth, as
            // does any second line other than "clear".
            try { var lines = File.ReadAllLines(path); return lines.Length < 2 || lines[1].Trim() != "clear"; }
            catch (IOException) { return true; } catch (UnauthorizedAccessException) { return true; }
        }
        internal static void Write(string path, bool fullscreen, bool smooth)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temporary, (fullscreen ? "fullscreen" : "window") + "\n" + (smooth ? "smooth" : "clear"), Encoding.ASCII);
                // The finally block deletes the temporary file if the move or replace failed.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } catch (Exception exception) { Program.Log("display-preference-error", exception.Message); }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
