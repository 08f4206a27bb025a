/*
 * Registers this PC with a remote service, keeps the returned token and a random local bridge key
 * in a per-user encrypted settings file, and relays fill-in jobs between that service and a
 * browser extension on the same machine. PollLoop claims jobs from the service every three seconds
 * and forwards progress. ProcessConnection serves the extension over loopback HTTP on port 17846,
 * handing out the current job and collecting acknowledgements and progress. Both sides meet in
 * job, delivered, pendingState and pendingText under gate, while executionGate keeps job claims
 * and update checks from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QRCoder;
using Microsoft.Win32;

internal sealed class ConectaForm : Form {
    private readonly HttpClient http;
    /// <summary>
    /// Lock for the job fields, lastId and the lastJob entry, which the poll loop and the
    /// per-connection tasks touch from different threads.
    /// </summary>
    private readonly object gate;
    /// <summary>
    /// Single-permit semaphore held for the whole of ClaimJob and CheckUpdates, so a job is never
    /// claimed while an update check is running, and the reverse.
    /// </summary>
    private readonly SemaphoreSlim executionGate;
    private Dictionary<string, object> config;
    /// <summary>
    /// Job claimed from the service, or null when idle; delivered becomes true once the extension
    /// has acknowledged it.
    /// </summary>
    private Dictionary<string, object> job;
    private bool delivered;
    /// <summary>
    /// Volatile because background loops read these flags while the UI thread or other tasks set
    /// them.
    /// </summary>
    private volatile bool exit;
    private volatile bool updating;
    /// <summary>
    /// pendingState and pendingText hold progress waiting to be forwarded to the service; an empty
    /// pendingState means nothing is waiting.
    /// </summary>
    private string lastId, pendingState, pendingText, announcedVersion;
    private DateTime jobStarted;
    private NotifyIcon tray;
    private Label status, code;
    private PictureBox pairingQr;
    private DateTime qrExpires;
    private System.Windows.Forms.Timer qrTimer;
    private Button pair, open, updates;
    private CheckBox startup;
    private TcpListener listener;
    private readonly bool background;

    /// <summary>
    /// Missing keys and null values both give "", so callers test against "" and never against
    /// null.
    /// </summary>
    private static string Str(Dictionary<string, object> data, string key) { return data.ContainsKey(key) && data[key] != null ? Convert.ToString(data[key]) : ""; }
    private static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }
    private static Dictionary<string, object> Parse(string value) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(value); }
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, which is exactly the shape OpenPortal's
    /// pattern accepts.
    /// </summary>
    private static string RandomKey() {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    public ConectaForm(bool hidden) {
        // Redirects are not followed, so a 3xx answer reaches Api as a non-success status.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromSeconds(15);
        gate = new object(); executionGate = new SemaphoreSlim(1, 1);
        config = new Dictionary<string, object>(); lastId = pendingState = pendingText = announcedVersion = "";
        background = hidden; Text = "NFS-e Conecta"; ClientSize = new Size(480, 748); MinimumSize = new Size(496, 787); BackColor = Color.FromArgb(245, 251, 247);
        Font = new Font("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen;
        // If the embedded image cannot be loaded, the error is ignored and the default form icon
        // stays, which the tray icon then reuses.
        try { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo")) { Bitmap bitmap = new Bitmap(stream); Icon = Icon.FromHandle(bitmap.GetHicon()); } } catch {}
        Label title = new Label { Text = "NFS-e Conecta", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.FromArgb(19, 111, 64), AutoSize = true, Location = new Point(28, 25) };
        Controls.Add(title); Controls.Add(new Label { Text = "Seu Android conectado a este computador", AutoSize = true, Location = new Point(30, 72), ForeColor = Color.FromArgb(82, 113, 93) });
        status = new Label { Text = "Conectando ao serviço…", Location = new Point(30, 112), Size = new Size(420, 58) }; Controls.Add(status);
        Controls.Add(new Label { Text = "CÓDIGO DE PAREAMENTO", Font = new Font("Segoe UI", 8, FontStyle.Bold), AutoSize = true, Location = new Point(30, 183), ForeColor = Color.FromArgb(65, 125, 83) });
        code = new Label { Text = "…", Font = new Font("Consolas", 25, FontStyle.Bold), Location = new Point(26, 207), Size = new Size(428, 48), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White }; Controls.Add(code);
        pairingQr = new PictureBox { Location = new Point(134, 265), Size = new Size(212, 212), SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.White }; Controls.Add(pairingQr);
        Controls.Add(new Label { Text = "Leia o QR com a câmera do celular para conectar.", AutoSize = true, Location = new Point(31, 487) });
        pair = Button("Gerar novo QR code", 518); pair.Click += async (sender, e) => { try { await Pair(); } catch { SetStatus("Não foi possível gerar o código. Confira a conexão."); } };
        open = Button("Abrir portal e conectar extensão", 568); open.Click += (sender, e) => OpenPortal();
        updates = Button("Verificar atualizações", 618); updates.Click += async (sender, e) => await CheckUpdates(true);
        startup = new CheckBox { Text = "Iniciar com o Windows", AutoSize = true, Location = new Point(31, 674) }; Controls.Add(startup);
        // The box mirrors whether the Run value exists. It is set before CheckedChanged is
        // attached, so this first assignment does not rewrite the registry.
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) startup.Checked = run != null && run.GetValue("NFSeConecta") != null;
        startup.CheckedChanged += (sender, e) => {
            // The executable path is quoted so a path with spaces survives, and --background is
            // added so the automatic start goes straight to the tray.
            try { using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { if (startup.Checked) run.SetValue("NFSeConecta", "\"" + Application.ExecutablePath + "\" --background"); else run.DeleteValue("NFSeConecta", false); } }
            catch { SetStatus("Não foi possível alterar o início automático."); }
        };
        Controls.Add(new Label { Text = "Versão 1.1.0 · Ao fechar, continua perto do relógio.", AutoSize = true, Location = new Point(31, 714), Font = new Font("Segoe UI", 8), ForeColor = Color.Gray });
        qrTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Checked every second but acts only while a QR is shown; once five minutes have passed,
        // the image is freed and the code label says it expired.
        qrTimer.Tick += (sender, e) => { if (pairingQr.Image != null && DateTime.UtcNow >= qrExpires) { pairingQr.Image.Dispose(); pairingQr.Image = null; code.Text = "QR expirado"; } };
        qrTimer.Start();
        tray = new NotifyIcon { Icon = Icon, Text = "NFS-e Conecta", Visible = true };
        ContextMenuStrip menu = new ContextMenuStrip(); menu.Items.Add("Abrir", null, (sender, e) => ShowWindow()); menu.Items.Add("Sair", null, (sender, e) => { exit = true; Close(); });
        tray.ContextMenuStrip = menu; tray.DoubleClick += (sender, e) => ShowWindow();
        // Closing the window by the user only hides it. The process ends through "Sair", which sets
        // exit first, or when Windows ends the session.
        FormClosing += (sender, e) => { if (!exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // Initialize waits until the form is shown because SetStatus drops updates until the
        // window handle exists.
        Shown += async (sender, e) => { if (background) Hide(); await Initialize(); };
    }
    private Button Button(string text, int top) { Button button = new Button { Text = text, Location = new Point(30, top), Size = new Size(420, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(17, 118, 64) }; button.FlatAppearance.BorderColor = Color.FromArgb(186, 222, 198); Controls.Add(button); return button; }
    private void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// Callable from any thread: it marshals to the UI thread with BeginInvoke and silently does
    /// nothing before the handle exists or after disposal.
    /// </summary>
    private void SetStatus(string value) { if (IsDisposed || !IsHandleCreated) return; if (InvokeRequired) BeginInvoke(new Action<string>(SetStatus), value); else status.Text = value; }
    /// <summary>
    /// Rewrites the whole settings file from config, encrypted with DPAPI for the current Windows
    /// user, so another account cannot decrypt it.
    /// </summary>
    private void Save() { byte[] plain = Encoding.UTF8.GetBytes(Json(config)); File.WriteAllBytes(Path.Combine(Program.Folder, "settings.bin"), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
    /// <summary>
    /// POSTs data as JSON to the service, with the stored pcToken as bearer token when
    /// authenticated is set. The body is parsed before the status check, so an error body that is
    /// not JSON fails in Parse. Any non-2xx status throws, and callers decide whether to report it.
    /// </summary>
    private async Task<Dictionary<string, object>> Api(string path, object data, bool authenticated) { using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, Program.Service + path)) { if (authenticated) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Str(config, "pcToken")); message.Content = new StringContent(Json(data), Encoding.UTF8, "application/json"); using (HttpResponseMessage response = await http.SendAsync(message)) { Dictionary<string, object> parsed = Parse(await response.Content.ReadAsStringAsync()); if (!response.IsSuccessStatusCode) throw new Exception("Serviço indisponível."); return parsed; } } }
    private async Task Initialize() { try {
        string file = Path.Combine(Program.Folder, "settings.bin"); if (File.Exists(file)) config = Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
        // Without a pcToken this counts as a first run. The register response replaces config
        // entirely, becoming the stored settings with a new bridgeKey added, and its pairCode is
        // shown at once.
        if (!config.ContainsKey("pcToken")) { config = await Api("/api/register", new { machineName = Environment.MachineName }, false); config["bridgeKey"] = RandomKey(); Save(); ShowPairCode(Str(config, "pairCode")); } else code.Text = "Já configurado";
        // Gives a bridge key to settings that were saved without one.
        if (!config.ContainsKey("bridgeKey")) { config["bridgeKey"] = RandomKey(); Save(); } lastId = Str(config, "lastJob");
        // A saved lastJob means the previous process may have stopped mid-fill. It is reported as
        // an error and then cleared; a failure to report is ignored so startup continues.
        if (lastId != "") { try { await Api("/api/pc/progress", new { id = lastId, state = "error", text = "O programa do PC foi reiniciado. Confira o portal antes de enviar novamente." }, true); config.Remove("lastJob"); Save(); } catch {} }
        // Bound to loopback only. If the port is taken, Start throws and the catch below shows the
        // port message. AcceptLoop blocks, so it is wrapped in a task-returning lambda for
        // RunBackground.
        listener = new TcpListener(IPAddress.Loopback, 17846); listener.Start(); RunBackground(() => { AcceptLoop(); return Task.FromResult(0); }); SetStatus("Conectado. Pareie o Android e mantenha a extensão instalada no Chrome.");
        RunBackground(PollLoop);
    } catch { SetStatus("Não foi possível conectar. Confira a internet e abra novamente. Se houver outra conexão local na porta 17846, feche-a."); } }
    /// <summary>
    /// Only a faulted task is reported. A loop that ends normally after exit is set produces no
    /// message.
    /// </summary>
    private void RunBackground(Func<Task> action) { Task.Run(action).ContinueWith(task => { SetStatus("A conexão em segundo plano foi interrompida. Feche pelo ícone e abra novamente."); }, TaskContinuationOptions.OnlyOnFaulted); }
    /// <summary>
    /// The button stays disabled during the request to prevent a second pairing request, and is
    /// re-enabled in finally even when the request fails.
    /// </summary>
    private async Task Pair() { pair.Enabled = false; try { Dictionary<string, object> data = await Api("/api/pc/pair", new { }, true); ShowPairCode(Str(data, "pairCode")); SetStatus("Leia o QR com a câmera do celular em até 5 minutos. Gerar outro QR desconecta o pareamento anterior."); } finally { pair.Enabled = true; } }
    private void ShowPairCode(string value) { code.Text = value;
        using (QRCodeGenerator generator = new QRCodeGenerator()) using (QRCodeData data = generator.CreateQrCode(Program.Service + "/app#pair=" + value, QRCodeGenerator.ECCLevel.M)) {
            // Integer module size: a 29-module symbol gives 212 / 29 = 7 pixels, so a 203-pixel
            // bitmap that CenterImage centers in the 212-pixel box.
            int module = 212 / data.ModuleMatrix.Count;
            Bitmap bitmap = new Bitmap(data.ModuleMatrix.Count * module, data.ModuleMatrix.Count * module);
            // ModuleMatrix is indexed row first, so row x is drawn at vertical offset x * module
            // and column y at horizontal offset y * module.
            using (Graphics graphics = Graphics.FromImage(bitmap)) { graphics.Clear(Color.White); for (int x = 0; x < data.ModuleMatrix.Count; x++) for (int y = 0; y < data.ModuleMatrix.Count; y++) if (data.ModuleMatrix[x][y]) graphics.FillRectangle(Brushes.Black, y * module, x * module, module, module); }
            // The old bitmap is disposed before being replaced, and the five-minute expiry the
            // timer checks starts now.
            if (pairingQr.Image != null) pairingQr.Image.Dispose(); pairingQr.Image = bitmap; qrExpires = DateTime.UtcNow.AddMinutes(5);
        }
    }
    /// <summary>
    /// The bridge key goes in the URL fragment for the extension to read. Chrome is looked for
    /// under Program Files first, then under the user's local application data.
    /// </summary>
    private void OpenPortal() { string token = Str(config, "bridgeKey"); if (!Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z")) { SetStatus("A conexão com o navegador ainda não está pronta."); return; } string url = "https://www.nfse.gov.br/EmissorNacional/DPS/Pessoas#nfse-connect=" + token; string chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"); if (!File.Exists(chrome)) chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe");
        if (!File.Exists(chrome)) { SetStatus("Instale o Google Chrome e a extensão NFS-e Automático para continuar."); return; }
        // chrome.exe is started directly with a new-tab argument; only a Win32Exception from the
        // start is turned into a message.
        try { Process.Start(new ProcessStartInfo(chrome, "--new-tab \"" + url + "\"") { UseShellExecute = false }); } catch (System.ComponentModel.Win32Exception) { SetStatus("Não foi possível abrir o Google Chrome."); } }
    /// <summary>
    /// Skips polling while an update check runs or the program is closing.
    /// </summary>
    private async Task ClaimJob() { await executionGate.WaitAsync(); try { if (updating || exit) return;
            Dictionary<string, object> data = await Api("/api/pc/poll", new { }, true); if (!data.ContainsKey("job") || data["job"] == null) return;
            // A job is taken only when none is active and its id differs from the last one taken.
            // Inside the lock, lastJob is saved before the job is set, so a crash mid-fill leaves
            // the id for Initialize to report on the next start.
            Dictionary<string, object> incoming = (Dictionary<string, object>)data["job"]; string id = Str(incoming, "id"); bool accept; lock (gate) { accept = job == null && id != lastId; if (accept) { lastId = id; config["lastJob"] = id; Save(); job = incoming; delivered = false; jobStarted = DateTime.UtcNow; } }
            if (accept) {
                SetStatus("Solicitação recebida. Abrindo o portal. Se aparecer login ou certificado, conclua no PC e use Abrir portal.");
                // OpenPortal sets UI text, so it runs on the UI thread.
                BeginInvoke(new Action(OpenPortal));
            } else {
                // A job that is not taken, because another is active or its id was already taken,
                // is reported back as an error for that id.
                await Api("/api/pc/progress", new { id, state = "error", text = "Uma execução anterior foi interrompida. Confira o PC antes de enviar novamente." }, true);
            }
        } finally { executionGate.Release(); }
    }
    /// <summary>
    /// The first update check comes one minute after start and later ones come hourly. Any failure
    /// in a pass is shown and the loop retries after the three-second delay.
    /// </summary>
    private async Task PollLoop() { DateTime nextUpdate = DateTime.UtcNow.AddMinutes(1);
        while (!exit) { try { await ClaimJob();
                // After nine minutes from the claim, whatever progress is pending is overwritten
                // by an error, which the forwarding step below sends and which then ends the job.
                string state, text, idCurrent; lock (gate) { if (job != null && (DateTime.UtcNow - jobStarted).TotalMinutes > 9) { pendingState = "error"; pendingText = "O preenchimento não terminou no prazo. Confira o portal antes de enviar outra solicitação."; } state = pendingState; text = pendingText; idCurrent = job == null ? "" : Str(job, "id"); }
                // The pending values are cleared only if nothing replaced them during the await.
                // Otherwise newer progress from the extension would be lost. A "review" or "error"
                // state ends the job and clears the saved lastJob.
                if (state != "" && idCurrent != "") { await Api("/api/pc/progress", new { id = idCurrent, state, text }, true); lock (gate) { if (pendingState == state && pendingText == text) { pendingState = pendingText = ""; if (state == "review" || state == "error") { job = null; config.Remove("lastJob"); Save(); } } } SetStatus(text); }
                if (DateTime.UtcNow >= nextUpdate) { await CheckUpdates(false); nextUpdate = DateTime.UtcNow.AddHours(1); }
            } catch { SetStatus("Reconectando ao serviço. Os dados da solicitação atual continuam preservados."); }
            await Task.Delay(3000);
        }
    }
    /// <summary>
    /// AcceptTcpClient blocks. OnFormClosed sets exit before stopping the listener, so the
    /// exception that follows ends the loop instead of retrying. Each client gets its own pool
    /// task.
    /// </summary>
    private void AcceptLoop() { while (!exit) { try { TcpClient client = listener.AcceptTcpClient(); Task.Run(() => ProcessConnection(client)); } catch { if (exit) return; } } }
    /// <summary>
    /// Handles one hand-parsed HTTP request per connection, with five-second read and write
    /// timeouts.
    /// </summary>
    private void ProcessConnection(TcpClient client) { using (client) { try { NetworkStream stream = client.GetStream(); stream.ReadTimeout = 5000; stream.WriteTimeout = 5000;
            List<byte> head = new List<byte>(); int next;
            // Reads a byte at a time until the blank line ending the headers, end of stream, or
            // 8192 bytes.
            while (head.Count < 8192 && (next = stream.ReadByte()) >= 0) { head.Add((byte)next); int count = head.Count; if (count >= 4 && head[count - 4] == 13 && head[count - 3] == 10 && head[count - 2] == 13 && head[count - 1] == 10) break; }
            // For "GET /job HTTP/1.1" the method is parts[0] and the path parts[1]. A query string
            // is not stripped, so "/job?x" gets 404.
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None); string[] parts = lines[0].Split(' '); if (parts.Length < 2) return;
            // Header names match case-insensitively; a repeated header keeps its last value.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); foreach (string line in lines) { int separator = line.IndexOf(':'); if (separator > 0) headers[line.Substring(0, separator)] = line.Substring(separator + 1).Trim(); }
            // Every character up to the shorter length is compared, and the length difference is
            // folded in. Any nonzero result means the header is not exactly "Bearer " plus the
            // bridge key.
            string auth = headers.ContainsKey("Authorization") ? headers["Authorization"] : "", expected = "Bearer " + Str(config, "bridgeKey"); int difference = auth.Length ^ expected.Length; for (int i = 0; i < Math.Min(auth.Length, expected.Length); i++) difference |= auth[i] ^ expected[i];
            if (difference != 0) { Respond(stream, 401, new { error = "Não autorizado" }); return; }
            // A missing or unparsable Content-Length leaves length at 0; anything over 16384 bytes
            // gets 413.
            int length = 0; if (headers.ContainsKey("Content-Length")) int.TryParse(headers["Content-Length"], out length); if (length < 0 || length > 16384) { Respond(stream, 413, new { error = "Dados grandes" }); return; }
            // If the stream ends before the declared length, the connection closes with no
            // response.
            byte[] body = new byte[length]; int filled = 0; while (filled < length) { int read = stream.Read(body, filled, length - filled); if (read <= 0) return; filled += read; }
            object result = new { ok = true };
            // The job is handed out only until it is acknowledged; after that the extension gets
            // null.
            if (parts[0] == "GET" && parts[1] == "/job") { lock (gate) { result = new { job = job != null && !delivered ? job : null }; } if (job == null) SetStatus("Extensão conectada. Você já pode enviar uma nota pelo celular."); }
            else if (parts[0] == "POST" && (parts[1] == "/ack" || parts[1] == "/progress")) {
                Dictionary<string, object> data = Parse(Encoding.UTF8.GetString(body));
                // Updates count only for the current job id. An ack marks the job as delivered and
                // running. For progress, phase "review-ready" maps to review, "error" to error,
                // and any other phase to running. A newer update replaces one not yet forwarded.
                lock (gate) { if (job != null && Str(data, "id") == Str(job, "id")) { if (parts[1] == "/ack") { delivered = true; pendingState = "running"; pendingText = "Conferindo a sessão e os dados no portal…"; } else { string phase = Str(data, "phase"); pendingState = phase == "review-ready" ? "review" : phase == "error" ? "error" : "running"; pendingText = Str(data, "text"); } } }
            }
            else { Respond(stream, 404, new { error = "Endereço inválido" }); return; }
            Respond(stream, 200, result);
        } catch {} } }
    /// <summary>
    /// The reason phrase is always "OK" whatever the code, the wildcard CORS header lets the
    /// extension's fetch read the reply, and Connection: close matches one request per connection.
    /// </summary>
    private void Respond(NetworkStream stream, int statusCode, object result) { byte[] body = Encoding.UTF8.GetBytes(Json(result)); byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusCode + " OK\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"); stream.Write(header, 0, header.Length); stream.Write(body, 0, body.Length); }
    private async Task CheckUpdates(bool manual) {
        await executionGate.WaitAsync(); try {
            // Refuses while a job is active. updating makes ClaimJob skip polling until the
            // finally block clears it.
            lock (gate) { if (job != null) { if (manual) SetStatus("Conclua a solicitação atual antes de verificar atualizações."); return; } updating = true; }
            Dictionary<string, object> manifest = Parse(await http.GetStringAsync(Program.Service + "/updates.json"));
            // A manifest without "pc" throws a cast or key error, which the catch below handles.
            Dictionary<string, object> pc = (Dictionary<string, object>)manifest["pc"]; if (pc.ContainsKey("available") && !Convert.ToBoolean(pc["available"])) { if (manual) SetStatus("A versão Windows está em revisão."); return; }
            string latest = Str(pc, "version");
            // Compared as System.Version: "1.2.0" against "1.1.0" counts as newer, and a malformed
            // version string throws into the catch.
            if (new Version(latest) <= new Version("1.1.0")) { if (manual) SetStatus("Você está usando a versão mais recente."); return; }
            SetStatus("Versão " + latest + " disponível na central de downloads.");
            if (manual) { if (MessageBox.Show(this, "A versão " + latest + " está disponível. Abrir a central de downloads?", "Atualização disponível", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Process.Start(new ProcessStartInfo(Program.Service + "/#downloads") { UseShellExecute = true }); }
            else if (announcedVersion != latest && IsHandleCreated && !IsDisposed) { announcedVersion = latest; BeginInvoke(new Action(() => tray.ShowBalloonTip(5000, "NFS-e Conecta", "Nova versão disponível. Abra o programa e clique em Verificar atualizações.", ToolTipIcon.Info))); }
        } catch { if (manual) SetStatus("Não foi possível verificar a atualização. Tente novamente mais tarde."); } finally { updating = false; executionGate.Release(); }
    }
    /// <summary>
    /// exit is set first so the loops stop, and stopping the listener unblocks AcceptLoop before
    /// the tray icon and HTTP client are released.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { exit = true; qrTimer.Dispose(); if (pairingQr.Image != null) pairingQr.Image.Dispose(); if (listener != null) listener.Stop(); tray.Visible = false; tray.Dispose(); http.Dispose(); base.OnFormClosed(e); }
}
