/*
 * Lets script in a hosted WebBrowser have the current Windows user's DPAPI encrypt and decrypt a
 * remembered username and password through a COM object. Both calls first require the browser and
 * its document to be on the service origin's /player.html page, and return an empty string
 * otherwise. Credentials become JSON, are protected with entropy derived from the origin, and are
 * returned as Base64; decryption reverses this and validates again. Every handled failure yields
 * "" instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZenvoVia
{
    /// <summary>
    /// IDispatch-only, so script binds to these members late through their DispIds.
    /// </summary>
    [ComVisible(true)]
    [Guid("3D3133C0-17BA-4B65-A75A-6D7C4B1EAC01")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILoginMemory
    {
        [DispId(1)] bool CanRememberLogin();
        [DispId(2)] string ProtectLogin(string username, string password);
        [DispId(3)] string UnprotectLogin(string encrypted);
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILoginMemory))]
    public sealed class LoginMemory : ILoginMemory
    {
        private readonly WebBrowser browser;
        private readonly Uri origin;
        private readonly byte[] entropy;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        internal LoginMemory(WebBrowser browser, string serviceUrl)
        {
            this.browser = browser;
            origin = new Uri(serviceUrl);
            // GetLeftPart(Authority) keeps the scheme, host and any non-default port, so a blob
            // made for one origin fails to unprotect under another.
            entropy = Encoding.UTF8.GetBytes(
                "QuadetiaClient/remember-login/v1/" + origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant());
        }

        public bool CanRememberLogin()
        {
            // Both the control's Url and its Document's Url must pass; a mismatch between them
            // returns false.
            if (browser.IsDisposed || browser.Url == null || browser.Document == null)
                return false;
            return IsLoginPage(browser.Url) && IsLoginPage(browser.Document.Url);
        }

        private bool IsLoginPage(Uri page)
        {
            return page != null &&
                   page.Scheme == origin.Scheme &&
                   string.Equals(page.Host, origin.Host, StringComparison.OrdinalIgnoreCase) &&
                   page.Port == origin.Port &&
                   page.AbsolutePath == "/player.html";
        }

        private static bool ValidLogin(string username, string password)
        {
            // \A and \z anchor the whole string, so a trailing newline fails; unlike $, \z accepts
            // nothing after the end. The password must be 1 to 128 characters.
            return username != null && Regex.IsMatch(username, "\\A[a-z0-9_-]{3,32}\\z") &&
                   !string.IsNullOrEmpty(password) && password.Length <= 128;
        }

        public string ProtectLogin(string username, string password)
        {
            if (!CanRememberLogin())
                return "";
            // " Alice " becomes "alice" here, which the lowercase-only pattern then accepts.
            username = (username ?? "").Trim().ToLowerInvariant();
            if (!ValidLogin(username, password))
                return "";

            byte[] plaintext = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, string> {
                { "username", username }, { "password", password }
            }));
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(
                    plaintext, entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                return "";
            }
            finally
            {
                // Wipes the UTF-8 bytes whether Protect succeeded or threw.
                Array.Clear(plaintext, 0, plaintext.Length);
            }
        }

        public string UnprotectLogin(string encrypted)
        {
            // Caps the input at 8192 characters before any Base64 decoding.
            if (!CanRememberLogin() || string.IsNullOrEmpty(encrypted) || encrypted.Length > 8192)
                return "";

            byte[] plaintext = null;
            try
            {
                plaintext = ProtectedData.Unprotect(
                    Convert.FromBase64String(encrypted), entropy, DataProtectionScope.CurrentUser);
                Dictionary<string, string> values = json.Deserialize<Dictionary<string, string>>(
                    Encoding.UTF8.GetString(plaintext));
                string username, password;
                if (values == null || !values.TryGetValue("username", out username) ||
                    !values.TryGetValue("password", out password) ||
                    !ValidLogin(username, password))
                    return "";
                // Serializes the whole decrypted dictionary, including any keys beyond username
                // and password.
                return json.Serialize(values);
            }
            catch (CryptographicException) { return ""; }
            catch (FormatException) { return ""; }
            catch (ArgumentException) { return ""; }
            catch (InvalidOperationException) { return ""; }
            finally
            {
                // Null when Base64 decoding or Unprotect threw, so there is nothing to clear.
                if (plaintext != null)
                    Array.Clear(plaintext, 0, plaintext.Length);
            }
        }
    }
}
