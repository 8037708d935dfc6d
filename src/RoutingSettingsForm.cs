/*
 * Measures the round-trip delay, loss and jitter of a game-boost route, and provides the dialog
 * where apps and sites are assigned to the VPN, direct, games or boost lists. RouteLatency.Measure
 * starts a private core that exposes a password-protected SOCKS5 inbound on loopback and routes
 * everything to the endpoint's outbound. Echo then opens a SOCKS5 UDP association through that
 * inbound and times echo datagrams sent to the probe port. RoutingSettingsForm edits a cloned
 * Preferences object, with one list per mode. DomainDialog and RunningApplication supply the site
 * and running-app entries it adds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Compression;
namespace VelsaFen
{
internal static class RouteLatency
{
    /// <summary>
    /// Throws unless the endpoint is ready and its ProbePort is exactly 19119. The returned
    /// anonymous object reports udp, delay, loss, jitter, samples, checkedAt and route.
    /// </summary>
    internal static async Task<object> Measure(BoostEndpoint endpoint, CancellationToken token)
    {
        if (!endpoint.Ready || endpoint.ProbePort != 19119) throw new InvalidOperationException("Сервис ещё не включил проверку этого маршрута. Обновите серверы.");
        DirectLatency.Adapter[] adapters = await Task.Run(() => DirectLatency.Adapters(), token);
        // Only the first adapter that DirectLatency.Adapters returns is used; an empty array
        // aborts the check.
        DirectLatency.Adapter adapter = adapters.FirstOrDefault();
        if (adapter == null) throw new InvalidOperationException("Не найден активный сетевой адаптер для проверки.");
        int port = Core.FreePort();
        // The password is a fresh hex GUID for each run, so only this process's Echo can
        // authenticate to the temporary inbound.
        string password = Guid.NewGuid().ToString("N");
        using (Core core = new Core("boost-latency", false))
        {
            // Pins the endpoint's outbound to the chosen adapter by name before it goes into the
            // core config.
            Dictionary<string, object> outbound = endpoint.Outbound(); outbound["bind_interface"] = adapter.Name;
            await core.StartConfig((api, key) => Json.Obj("log", Json.Obj("level", "error"), "inbounds", new Dictionary<string, object>[] { Json.Obj("type", "socks", "tag", "latency", "listen", "127.0.0.1", "listen_port", port, "users", new Dictionary<string, object>[] { Json.Obj("username", "velsafen", "password", password) }) }, "outbounds", new object[] { outbound }, "route", Json.Obj("final", endpoint.Tag), "experimental", Json.Obj("clash_api", Json.Obj("external_controller", "127.0.0.1:" + api, "secret", key))), false, token);
            List<double> values = await Task.Run(() => Echo(port, password, endpoint.ProbePort, token), token);
            // Delay is null when no probe came back, not zero.
            int? average = values.Count == 0 ? (int?)null : (int)Math.Round(values.Average());
            // Jitter is the mean absolute difference between consecutive samples. Example: 20, 30
            // and 25 ms give differences 10 and 5, a mean of 7.5, and Math.Round makes that 8; the
            // average delay is 25.
            int jitter = values.Count < 2 ? 0 : (int)Math.Round(values.Skip(1).Select(delegate(double v, int i) { return Math.Abs(v - values[i]); }).Average());
            // Each of the 5 samples is worth 20 percent loss, so 3 replies report 40.
            return new { udp = values.Count > 0, delay = average, loss = (5 - values.Count) * 20, jitter, samples = 5, checkedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), route = endpoint.Name };
        }
    }
    /// <summary>
    /// Loops because NetworkStream.Read can return fewer bytes than asked for. A zero-byte read
    /// means the proxy closed the connection early, which becomes an IOException.
    /// </summary>
    private static byte[] Read(NetworkStream stream, int count)
    {
        byte[] result = new byte[count]; int offset = 0;
        while (offset < count) { int read = stream.Read(result, offset, count - offset); if (read == 0) throw new IOException(); offset += read; }
        return result;
    }
    internal static List<double> Echo(int port, string password, int targetPort, CancellationToken token)
    {
        // Registering Close on the token makes a blocked Connect or Read fail when the check is
        // cancelled.
        using (TcpClient tcp = new TcpClient(AddressFamily.InterNetwork)) using (token.Register(delegate { tcp.Close(); }))
        {
            tcp.Connect(IPAddress.Loopback, port);
            using (NetworkStream stream = tcp.GetStream())
            {
                stream.ReadTimeout = stream.WriteTimeout = 2000;
                // SOCKS5 greeting: version 5, one method, username/password. The proxy must pick
                // that method (5, 2).
                stream.Write(new byte[] { 5, 1, 2 }, 0, 3);
                if (!Read(stream, 2).SequenceEqual(new byte[] { 5, 2 })) throw new IOException();
                byte[] user = Encoding.ASCII.GetBytes("velsafen"), pass = Encoding.UTF8.GetBytes(password);
                // Username/password sub-negotiation: version 1, then each field prefixed by its
                // length byte. Success is the reply 1, 0.
                List<byte> auth = new List<byte> { 1, (byte)user.Length }; auth.AddRange(user); auth.Add((byte)pass.Length); auth.AddRange(pass);
                stream.Write(auth.ToArray(), 0, auth.Count);
                if (!Read(stream, 2).SequenceEqual(new byte[] { 1, 0 })) throw new IOException();
                using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) using (token.Register(delegate { udp.Close(); }))
                {
                    udp.Bind(new IPEndPoint(IPAddress.Loopback, 0)); udp.ReceiveTimeout = 1800;
                    int local = ((IPEndPoint)udp.LocalEndPoint).Port;
                    byte[] associate = new byte[] { 5, 3, 0, 1, 127, 0, 0, 1, 0, 0 }; associate[8] = (byte)(local >> 8); associate[9] = (byte)local;
                    stream.Write(associate, 0, associate.Length);
                    // Only an IPv4 success reply is accepted, so the relay address that follows is
                    // exactly 4 address bytes plus 2 port bytes.
                    if (!Read(stream, 4).SequenceEqual(new byte[] { 5, 0, 0, 1 })) throw new IOException();
                    byte[] address = Read(stream, 6); IPAddress server = new IPAddress(address.Take(4).ToArray());
                    // An unspecified relay address is taken to mean loopback. Any relay that is
                    // not on loopback is refused.
                    if (server.Equals(IPAddress.Any)) server = IPAddress.Loopback; if (!IPAddress.IsLoopback(server)) throw new IOException();
                    udp.Connect(server, address[4] * 256 + address[5]); List<double> values = new List<double>();
                    // Six probes are sent. The first one, i = -1, is a warm-up whose time is never
                    // recorded, so at most five values come back.
                    for (int i = -1; i < 5; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        // The 32-byte payload is the ASCII tag in bytes 0–3, a new GUID in bytes
                        // 4–19 and 12 random bytes in bytes 20–31. This makes every probe unique,
                        // so a late reply to an earlier probe cannot match.
                        byte[] datagram = new byte[32]; Encoding.ASCII.GetBytes("IBT1").CopyTo(datagram, 0); Guid id = Guid.NewGuid(); id.ToByteArray().CopyTo(datagram, 4); Guid.NewGuid().ToByteArray().Take(12).ToArray().CopyTo(datagram, 20);
                        List<byte> request = new List<byte> { 0, 0, 0, 1, 127, 0, 0, 1, (byte)(targetPort >> 8), (byte)targetPort }; request.AddRange(datagram);
                        Stopwatch watch = Stopwatch.StartNew(); udp.Send(request.ToArray());
                        try
                        {
                            while (watch.ElapsedMilliseconds < 1800)
                            {
                                // Each probe shares one 1800 ms budget. The receive timeout
                                // shrinks by the time already spent, so ignored datagrams cannot
                                // extend the wait.
                                udp.ReceiveTimeout = Math.Max(1, 1800 - (int)watch.ElapsedMilliseconds);
                                byte[] reply = new byte[512]; int count = udp.Receive(reply);
                                // A match must be exactly 42 bytes: the same 10-byte header
                                // followed by the same 32-byte payload. Anything else is skipped
                                // and the loop keeps waiting.
                                if (count == 42 && reply.Take(10).SequenceEqual(request.Take(10)) && reply.Skip(10).Take(32).SequenceEqual(datagram))
                                {
                                    if (i >= 0) values.Add(watch.Elapsed.TotalMilliseconds); break;
                                }
                            }
                        }
                        catch (SocketException) { token.ThrowIfCancellationRequested(); }
                    }
                    return values;
                }
            }
        }
    }
}
internal sealed class RoutingSettingsForm : SettingsDialog
{
    private readonly ActionButton vpn, direct, games, boost, addSite, remove;
    private readonly ApplicationList list; private readonly Label explanation; private readonly ToggleRow automatic;
    private int mode;
    public Preferences Result { get; private set; }
    /// <summary>
    /// Edits a clone, so the caller's Preferences change only if it takes Result after OK.
    /// </summary>
    public RoutingSettingsForm(Preferences preferences) : base("Игры и исключения", "BOOST временно важнее исключений; после него действуют обычные правила.", "НАСТРОЙКИ")
    {
        Result = preferences.Clone();
        ActionButton localNet = ButtonAt("Локальная сеть и IP  →", 28, 570, 504, true);
        // A confirmed local-network dialog replaces Result with its own result, and later edits go
        // on from that object.
        localNet.Click += delegate { using (LocalNetworkForm dialog = new LocalNetworkForm(Result)) { if (dialog.ShowDialog(this) == DialogResult.OK) Result = dialog.Result; } };
        vpn = ButtonAt("Через VPN", 28, 134, 120, true); direct = ButtonAt("Напрямую", 156, 134, 120, true); games = ButtonAt("Игры", 284, 134, 120, true); boost = ButtonAt("Boost", 412, 134, 120, true);
        vpn.Click += delegate { Select(0); }; direct.Click += delegate { Select(1); }; games.Click += delegate { Select(2); }; boost.Click += delegate { Select(3); };
        explanation = Caption("", 28, 190, 504, 53, 10F, Theme.Muted, false);
        automatic = Toggle("Определять игры автоматически", "По известным процессам и библиотекам Steam / Epic", 250, Result.AutoGames);
        list = new ApplicationList("Список пока пуст", "Добавьте сайт или приложение, если нужно изменить маршрут"); list.Location = new Point(28, 330); list.Size = new Size(504, 224); Controls.Add(list);
        ActionButton file = ButtonAt("Файл .exe", 28, 520, 134, true);
        file.Click += delegate
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = mode == 2 ? "Добавить игру для прямого подключения" : "Выберите приложение", Filter = "Приложение (*.exe)|*.exe", CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) try { Add(Preferences.NormalizeApplication(dialog.FileName), false); } catch (InvalidOperationException error) { MessageBox.Show(this, error.Message, "VELSAFEN"); }
            }
        };
        ActionButton running = ButtonAt("Из запущенных", 172, 520, 152, true);
        running.Click += delegate { using (RunningApplicationPicker picker = new RunningApplicationPicker()) if (picker.ShowDialog(this) == DialogResult.OK) try { Add(picker.SelectedPath, false); } catch (InvalidOperationException error) { MessageBox.Show(this, error.Message, "VELSAFEN"); } };
        addSite = ButtonAt("+  Сайт", 334, 520, 96, true);
        addSite.Click += delegate { using (DomainDialog dialog = new DomainDialog()) if (dialog.ShowDialog(this) == DialogResult.OK) try { Add(dialog.Domain, true); } catch (InvalidOperationException error) { MessageBox.Show(this, error.Message, "VELSAFEN"); } };
        remove = ButtonAt("Убрать", 440, 520, 92, true);
        // In VPN and direct modes the list shows apps and domains together, so the selected value
        // is removed from both lists.
        remove.Click += delegate { string value = list.ItemsList.SelectedItem as string; if (value == null) return; Apps.Remove(value); if (mode < 2) Domains.Remove(value); RefreshItems(); };
        list.ItemsList.SelectedIndexChanged += delegate { remove.Enabled = list.ItemsList.SelectedIndex >= 0; };
        // AutoGames is copied from the toggle only when Done is pressed.
        Footer("Готово", delegate { Result.AutoGames = automatic.Checked; DialogResult = DialogResult.OK; }); Select(0);
    }
    /// <summary>
    /// Modes are 0 VPN, 1 direct, 2 games and 3 boost. Mode 2 maps to DirectGames.
    /// </summary>
    private List<string> Apps { get { return mode == 0 ? Result.Applications : mode == 1 ? Result.DirectApplications : mode == 3 ? Result.BoostApplications : Result.DirectGames; } }
    /// <summary>
    /// Only used while mode is below 2. Any other mode resolves to DirectDomains.
    /// </summary>
    private List<string> Domains { get { return mode == 0 ? Result.VpnDomains : Result.DirectDomains; } }
    private void Add(string value, bool site)
    {
        List<string> list = site ? Domains : Apps;
        // Adding an app in boost mode first empties both boost lists, so the new app becomes the
        // only boost entry.
        if (!site && mode == 3) { Result.BoostApplications.Clear(); Result.BoostSteamGames.Clear(); }
        // Limits: 200 sites, 50 VPN apps, 100 apps in the other modes. Throwing lets the callers
        // show the message.
        if (list.Count >= (site ? 200 : mode == 0 ? 50 : 100)) throw new InvalidOperationException("В этом списке уже слишком много исключений.");
        if (!list.Contains(value, StringComparer.OrdinalIgnoreCase)) list.Add(value);
        // A site lives in only one of the VPN or direct domain lists. A non-boost app is removed
        // from the other two app lists it could also be in, compared ignoring case.
        if (site) (mode == 0 ? Result.DirectDomains : Result.VpnDomains).RemoveAll(delegate(string x) { return x.Equals(value, StringComparison.OrdinalIgnoreCase); });
        else if (mode != 3) foreach (List<string> other in new List<string>[] { Result.Applications, Result.DirectApplications, Result.DirectGames }) if (!ReferenceEquals(other, list)) other.RemoveAll(delegate(string x) { return x.Equals(value, StringComparison.OrdinalIgnoreCase); });
        RefreshItems();
    }
    /// <summary>
    /// Switching mode shows the games toggle only in mode 2, and moves and shrinks the list to make
    /// room for it.
    /// </summary>
    private void Select(int selected) { mode = selected; vpn.Selected = mode == 0; direct.Selected = mode == 1; games.Selected = mode == 2; boost.Selected = mode == 3; automatic.Visible = mode == 2; addSite.Enabled = mode < 2; list.Top = mode == 2 ? 330 : 250; list.Height = mode == 2 ? 174 : 254; explanation.Text = mode == 0 ? "Всегда через VPN — даже для российского адреса или игры.\nДля приложения это касается всего его трафика." : mode == 1 ? "Всегда напрямую — даже для зарубежного адреса.\nНовые правила применяются к новым соединениям." : mode == 3 ? "Приложения идут через выбранный Boost.\nСерверы и путь — в «Boost для игр» на главном экране." : "Добавьте игру, если она не определилась автоматически.\nЛаунчеры и скачивание обновлений остаются на общих правилах."; RefreshItems(); }
    private void RefreshItems()
    {
        list.ItemsList.Items.Clear(); foreach (string value in Apps) list.ItemsList.Items.Add(value); if (mode < 2) foreach (string value in Domains) list.ItemsList.Items.Add(value);
        // Rebuilding the items clears the selection, so Remove is disabled until something is
        // selected again.
        list.RefreshEmpty(); remove.Enabled = false;
    }
}
internal sealed class DomainDialog : Form
{
    public string Domain { get; private set; }
    public DomainDialog()
    {
        Text = "Добавить сайт · VELSAFEN"; ClientSize = new Size(410, 190); BackColor = Theme.Background; ForeColor = Theme.Text; Font = new Font("Segoe UI", 10F); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);
        Controls.Add(new Label { Text = "Домен сайта, например example.com", Location = new Point(24, 22), Size = new Size(362, 25) });
        TextBox input = new TextBox { Location = new Point(24, 62), Size = new Size(362, 30), BackColor = Theme.Surface, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle }; Controls.Add(input);
        ActionButton cancel = new ActionButton { Text = "Отмена", Secondary = true, Location = new Point(132, 125), Size = new Size(120, 40), DialogResult = DialogResult.Cancel }; Controls.Add(cancel); CancelButton = cancel;
        ActionButton ok = new ActionButton { Text = "Добавить", Location = new Point(264, 125), Size = new Size(122, 40) }; Controls.Add(ok); AcceptButton = ok;
        // Domain is set only after NormalizeDomain succeeds. On its exception, DialogResult stays
        // unset and the dialog stays open.
        ok.Click += delegate { try { Domain = Preferences.NormalizeDomain(input.Text); DialogResult = DialogResult.OK; } catch (InvalidOperationException error) { MessageBox.Show(this, error.Message, "VELSAFEN"); } };
    }
}
internal sealed class RunningApplication
{
    internal string Path;
    internal string DisplayName;
    internal bool HasWindow;
    /// <summary>
    /// Falls back to the file name without extension when no display name was given.
    /// </summary>
    internal string Name { get { return DisplayName ?? System.IO.Path.GetFileNameWithoutExtension(Path); } }
}
}
