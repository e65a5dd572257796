/*
 * Registers itself as the handler for a custom URL scheme and, when a launch link arrives, opens a
 * Remote Desktop session from a one-time ticket. Main chooses the path: with no arguments it shows
 * a setup window whose Install step copies the executable and registers the scheme; with one
 * argument it validates the link in ParseLaunch. OpenConnection then posts the ticket to the
 * chosen portal origin and turns the JSON reply into an .rdp file through ConnectionText. It
 * launches the Windows RDP client on that file and deletes the file afterwards. SelfTest runs
 * these parsers against fixed good and bad inputs without showing any UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Serialized as the JSON body {"ticket": ...} that is posted to the portal.
/// </summary>
[DataContract]
internal class LaunchRequest { [DataMember(Name="ticket")] public string Ticket; }

/// <summary>
/// Filled from the portal's JSON reply. Any member may be null if the reply omits it, and
/// ConnectionText rejects a missing Address or Username.
/// </summary>
[DataContract]
internal class LaunchResponse { [DataMember(Name="name")] public string Name; [DataMember(Name="address")] public string Address; [DataMember(Name="username")] public string Username; [DataMember(Name="gateway")] public string Gateway; }

internal static class RemoteLauncher
{
    /// <summary>
    /// Used as the caption of every message box.
    /// </summary>
    const string AppTitle = "IXTAREL Remote";

    static bool ParseLaunch(string value, out string ticket, out string origin)
    {
        ticket = null; origin = null;
        Uri uri;
        // The 300-character cap is checked before parsing. Null, relative and unparseable input
        // all return false.
        if (value == null || value.Length > 300 || !Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
        if (uri.Scheme != "vdrds" || uri.Host != "launch" || !string.IsNullOrEmpty(uri.UserInfo) || uri.Port != -1 ||
            !string.IsNullOrEmpty(uri.Fragment) || (uri.AbsolutePath != "" && uri.AbsolutePath != "/")) return false;
        var map = new Dictionary<string,string>(StringComparer.Ordinal);
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var p = pair.Split(new[] { '=' }, 2);
            // Rejects a pair without '=', a repeated key, or any key other than ticket and portal.
            if (p.Length != 2 || map.ContainsKey(p[0]) || (p[0] != "ticket" && p[0] != "portal")) return false;
            map.Add(p[0], p[1]);
        }
        // The ticket must be exactly 43 characters from A–Z, a–z, 0–9, '_' and '-'. Any
        // percent-escaped character in the raw query therefore fails.
        if (!map.TryGetValue("ticket", out ticket) || !Regex.IsMatch(ticket, "^[A-Za-z0-9_-]{43}$")) return false;
        string portal;
        if (map.TryGetValue("portal", out portal) && portal != "pilot") return false;
        // A missing portal key selects the default origin.
        origin = portal == "pilot" ? "https://pilot.portal.example" : "https://app.portal.example";
        return true;
    }

    /// <summary>
    /// Builds the .rdp text from the reply and throws on anything that could alter its line
    /// structure.
    /// </summary>
    static string ConnectionText(LaunchResponse value)
    {
        // The regex allows only host characters and an optional colon with 1–5 digits, so CR, LF
        // and extra fields cannot enter the address line.
        if (value == null || value.Address == null || !Regex.IsMatch(value.Address, "^[A-Za-z0-9.-]+(:[0-9]{1,5})?$")) throw new Exception("Invalid target");
        var parts = value.Address.Split(':');
        int port;
        // This range check is needed because the regex alone accepts values such as 99999.
        if (parts.Length == 2 && (!int.TryParse(parts[1], out port) || port < 1 || port > 65535)) throw new Exception("Invalid port");
        // The username must be 1–128 characters with no CR, LF or NUL, so it cannot start a new
        // setting line.
        if (string.IsNullOrEmpty(value.Username) || value.Username.Length > 128 || value.Username.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new Exception("Invalid username");
        // Turns off the credential prompt and enables CredSSP. The session therefore relies on
        // credentials already saved in Windows Credential Manager, and no password is ever
        // written.
        var lines = new List<string> { "full address:s:" + value.Address, "username:s:" + value.Username, "prompt for credentials:i:0", "enablecredsspsupport:i:1", "authentication level:i:2", "screen mode id:i:2" };
        if (!string.IsNullOrEmpty(value.Gateway))
        {
            // The gateway uses the same host character class as the address, but without a port.
            if (!Regex.IsMatch(value.Gateway, "^[A-Za-z0-9.-]+$")) throw new Exception("Invalid gateway");
            lines.Add("gatewayhostname:s:" + value.Gateway); lines.Add("gatewayusagemethod:i:1"); lines.Add("promptcredentialonce:i:1");
        }
        // Lines are joined with CRLF and end with a trailing CRLF.
        return string.Join("\r\n", lines.ToArray()) + "\r\n";
    }

    static async Task OpenConnection(string ticket, string origin)
    {
        // With redirects disabled, the ticket is only ever posted to the origin that ParseLaunch
        // chose.
        using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
        using (var client = new HttpClient(handler))
        {
            // Hitting this timeout raises a cancellation exception rather than
            // HttpRequestException, so Main shows its generic message.
            client.Timeout = TimeSpan.FromSeconds(12);
            client.DefaultRequestHeaders.Add("X-RDS-Launcher", "1");
            client.DefaultRequestHeaders.UserAgent.ParseAdd("IxtarelRemote/1.0");
            byte[] body;
            using (var m = new MemoryStream()) { new DataContractJsonSerializer(typeof(LaunchRequest)).WriteObject(m, new LaunchRequest { Ticket = ticket }); body = m.ToArray(); }
            var content = new ByteArrayContent(body); content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using (var response = await client.PostAsync(origin + "/api/launch/consume", content))
            {
                // Any non-2xx status is reported as an expired or already-used ticket.
                if (!response.IsSuccessStatusCode) throw new Exception("De verbindingsopdracht is verlopen of al gebruikt. Klik opnieuw op Verbinden in het portaal.");
                // The declared length is checked first, and the actual byte count is checked again
                // below because the header may be absent.
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > 32768) throw new Exception("Ongeldige verbindingsgegevens.");
                byte[] raw = await response.Content.ReadAsByteArrayAsync();
                if (raw.Length > 32768) throw new Exception("Ongeldige verbindingsgegevens.");
                // Deserialization errors propagate to Main as ordinary exceptions.
                LaunchResponse r; using (var m = new MemoryStream(raw)) r = (LaunchResponse)new DataContractJsonSerializer(typeof(LaunchResponse)).ReadObject(m);
                string rdp = ConnectionText(r);
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtarel", "Remote", "Connections");
                Directory.CreateDirectory(dir);
                // A random GUID name keeps concurrent launches from overwriting each other's
                // files.
                string path = Path.Combine(dir, "connection-" + Guid.NewGuid().ToString("N") + ".rdp");
                // Encoding.Unicode writes UTF-16 with a byte-order mark.
                File.WriteAllText(path, rdp, Encoding.Unicode);
                // The client is taken from the system directory and started without the shell. The
                // path is quoted so that spaces in the profile folder survive.
                var psi = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "mstsc.exe"), Arguments = "\"" + path + "\"", UseShellExecute = false };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) throw new Exception("De Windows RDP-client kon niet worden geopend.");
                    // Waits up to 10 s for the client to become idle so it has read the file
                    // before deletion. InvalidOperationException, raised when the process has
                    // exited or has no UI, is ignored.
                    try { if (!p.HasExited) p.WaitForInputIdle(10000); } catch (InvalidOperationException) {}
                    // If deletion fails with an IOException, the file remains in the Connections
                    // folder.
                    try { File.Delete(path); } catch (IOException) {}
                }
            }
        }
    }

    /// <summary>
    /// Works entirely under the current user's profile and HKCU, so no elevation is needed.
    /// </summary>
    static void Install()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtarel", "Remote");
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, "IxtarelRemote.exe");
        string current = Process.GetCurrentProcess().MainModule.FileName;
        // Skips the copy when the program is already running from the target path, compared
        // case-insensitively. Otherwise it overwrites any earlier copy.
        if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) File.Copy(current, target, true);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vdrds"))
        {
            key.SetValue("", "URL:IXTAREL Remote"); key.SetValue("URL Protocol", "");
            using (RegistryKey icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", target + ",0");
            // Quoting %1 delivers the whole URL as a single argument, which matches Main's
            // requirement of exactly one argument.
            using (RegistryKey command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + target + "\" \"%1\"");
        }
        MessageBox.Show("De verbindingsknop is ingesteld voor jouw Windows-account. Sla nu je bestaande RDS-aanmelding op via Windows Referentiebeheer. Daarna kun je vanuit het portaal verbinden.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    static void SetupWindow()
    {
        var form = new Form { Text = "IXTAREL Remote — eenmalige inrichting", Width = 560, Height = 330, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Font = new Font("Segoe UI", 10.5f) };
        var intro = new Label { Left = 25, Top = 25, Width = 495, Height = 110, Text = "Stel deze pc eenmalig in onder je eigen Windows-account.\n\n1. Installeer de verbindingsknop.\n2. Bewaar je RDS-aanmelding in Windows Referentiebeheer. Gebruik de gegevens die het portaal bij jouw omgeving toont." };
        var install = new Button { Left = 25, Top = 150, Width = 230, Height = 42, Text = "Launcher installeren" };
        var creds = new Button { Left = 275, Top = 150, Width = 240, Height = 42, Text = "Windows Referentiebeheer" };
        var note = new Label { Left = 25, Top = 215, Width = 490, Height = 55, Text = "Je Windows-wachtwoord wordt niet aan het portaal of deze launcher doorgegeven. Installeren vereist geen beheerdersrechten." };
        // Any failure during Install, such as a locked target file, is shown as one generic
        // message.
        install.Click += delegate { try { Install(); } catch { MessageBox.Show("Installeren is niet gelukt. Sluit eventuele andere versies en probeer opnieuw.", AppTitle); } };
        creds.Click += delegate { Process.Start(new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "control.exe"), Arguments = "/name Microsoft.CredentialManager", UseShellExecute = false }); };
        form.Controls.AddRange(new Control[] { intro, install, creds, note });
        // Blocks until the window is closed.
        Application.Run(form);
    }

    /// <summary>
    /// Returns 0 only if all 15 checks pass: 2 valid links, 9 rejected links, 1 RDP content check
    /// and 3 rejected replies. Codes 10/11, 20, 30 and 31 identify which group failed, and 40 a
    /// count mismatch.
    /// </summary>
    static int SelfTest()
    {
        string ticket, origin; int checks = 0;
        string valid = new string('A', 43);
        if (!ParseLaunch("vdrds://launch?ticket=" + valid, out ticket, out origin) || origin != "https://app.portal.example") return 10; checks++;
        if (!ParseLaunch("vdrds://launch?ticket=" + valid + "&portal=pilot", out ticket, out origin) || origin != "https://pilot.portal.example") return 11; checks++;
        string[] bad = new[] {
            "https://attacker.invalid/?ticket=" + valid, "vdrds://user@launch?ticket=" + valid, "vdrds://launch:99?ticket=" + valid,
            "vdrds://launch/path?ticket=" + valid, "vdrds://launch?ticket=" + valid + "#fragment", "vdrds://launch?ticket=" + valid + "&ticket=" + valid,
            "vdrds://launch?ticket=" + valid + "&portal=attacker.invalid", "vdrds://launch?ticket=" + valid + "&cmd=bad", "vdrds://launch?ticket=bad%22%20/admin"
        };
        foreach (string v in bad) { if (ParseLaunch(v, out ticket, out origin)) return 20; checks++; }
        string rdp = ConnectionText(new LaunchResponse { Address = "192.0.2.10:3389", Username = @"EXAMPLE\test" });
        if (!rdp.Contains("authentication level:i:2") || !rdp.Contains("enablecredsspsupport:i:1") || rdp.Contains("password")) return 30; checks++;
        var badRdp = new[] { new LaunchResponse { Address = "host\r\nremoteapplicationcmdline:s:bad", Username = "user" }, new LaunchResponse { Address = "host:99999", Username = "user" }, new LaunchResponse { Address = "host", Username = "user\r\npassword:s:bad" } };
        foreach (var response in badRdp) { bool failed = false; try { ConnectionText(response); } catch { failed = true; } if (!failed) return 31; checks++; }
        // The final count guards against a loop that was skipped or cut short.
        return checks == 15 ? 0 : 40;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Handled before any UI setup, so the self-test runs without windows and reports only
        // through the exit code.
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length == 0) { SetupWindow(); return 0; }
        string ticket, origin;
        // More than one argument is treated like an invalid link and exits with code 1.
        if (args.Length != 1 || !ParseLaunch(args[0], out ticket, out origin))
        {
            MessageBox.Show("Deze verbindingsopdracht is niet geldig. Open je omgeving vanuit het portaal.", AppTitle);
            return 1;
        }
        // The async work is blocked on synchronously, keeping Main on its STA thread. Any failure
        // exits with code 2, and only HttpRequestException gets the network-specific message.
        try { OpenConnection(ticket, origin).GetAwaiter().GetResult(); return 0; }
        catch (Exception ex) { MessageBox.Show(ex is HttpRequestException ? "De beveiligde verbinding met het portaal is niet gelukt. Controleer je internetverbinding en probeer opnieuw." : "De verbinding kon niet worden geopend. Klik opnieuw op Verbinden. Controleer ook je bedrijfsverbinding en Windows-aanmelding.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning); return 2; }
    }
}
