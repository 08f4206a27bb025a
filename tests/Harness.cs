/*
 * Runs Program.Main once per test on one shared STA thread, against the ServiceStub service
 * started once for the whole run, and lets tests drive and inspect the window. The constructor
 * points the program at that service and at a fresh data folder. Start queues Main and waits for
 * the new window and its first status. Quit ends the program through the tray, and Dispose does so
 * if it still runs before deleting the folder. Helpers read private form fields by reflection,
 * decrypt the settings, queue phone jobs and speak raw HTTP to the bridge.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the program as Program.Main joins it, on the one UI thread below, against the service stand-in,
// with LocalApplicationData ($XDG_DATA_HOME) in a new temporary folder. The bridge port is fixed, so one at a time.
public abstract class Harness : IDisposable {
    protected const string Portal = "--new-tab https://www.nfse.gov.br/EmissorNacional/DPS/Pessoas#nfse-connect=";
    /// <summary>
    /// Manifest must precede Service in this declaration, because StartService writes the first
    /// manifest into it and passes it to the service as its FILE argument.
    /// </summary>
    protected static readonly string Manifest = Path.GetTempFileName(), Service = StartService();
    protected readonly string Data = Path.Combine(Path.GetTempPath(), "conecta-" + Guid.NewGuid().ToString("N"));
    // Mono's WindowsFormsSynchronizationContext posts to the first UI thread for good, so every start runs on this one.
    private static readonly BlockingCollection<Action> ui = StartUi();
    /// <summary>
    /// This is the window of the previous start. It is static because every test is a new instance,
    /// and Start skips it so an earlier window still listed is not taken for the new one.
    /// </summary>
    private static Form last;
    protected Form form;
    private ManualResetEventSlim ended;

    private static string StartService() { int port = FreePort(); string[] args = { port.ToString(), Manifest }; File.WriteAllText(Manifest, "{\"pc\": {\"version\": \"1.1.0\"}}"); new Thread(() => ServiceStub.Main(args)) { IsBackground = true }.Start(); Until(() => { using (new TcpClient("127.0.0.1", port)) return true; }, "the service"); return "http://127.0.0.1:" + port; }
    /// <summary>
    /// The thread takes queued actions one at a time, so a later Start runs only after the previous
    /// Program.Main has returned.
    /// </summary>
    private static BlockingCollection<Action> StartUi() { BlockingCollection<Action> work = new BlockingCollection<Action>(); Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true }; thread.SetApartmentState(ApartmentState.STA); thread.Start(); return work; }
    /// <summary>
    /// This port was free a moment ago and nothing listens on it, so connections to it are refused.
    /// </summary>
    protected static string Dead() { return "http://127.0.0.1:" + FreePort(); }
    private static int FreePort() { TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    /// <summary>
    /// Environment variables are process-wide, so a test that points CONECTA_SERVICE at a dead
    /// address is reset by the next test's constructor.
    /// </summary>
    protected Harness() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); Environment.SetEnvironmentVariable("CONECTA_SERVICE", Service); }
    /// <summary>
    /// Quit runs only when a start has not yet ended; otherwise its wait could only time out.
    /// </summary>
    public void Dispose() { if (ended != null && !ended.IsSet) Quit(); Directory.Delete(Data, true); }

    protected static void Until(Func<bool> condition, string what) { DateTime end = DateTime.UtcNow.AddSeconds(20); while (!Try(condition)) { Assert.True(DateTime.UtcNow < end, "Timed out waiting for: " + what); Thread.Sleep(100); } }
    /// <summary>
    /// An exception counts as "not yet", so conditions may read files, sockets or jobs that do not
    /// exist yet.
    /// </summary>
    private static bool Try(Func<bool> condition) { try { return condition(); } catch { return false; } }
    /// <summary>
    /// done is captured locally so the finally sets this start's event even after ended is
    /// replaced, and even when Main throws. Start returns only once a new window is open and its
    /// status has left "Conectando".
    /// </summary>
    protected void Start(params string[] args) { ManualResetEventSlim done = ended = new ManualResetEventSlim(); ui.Add(() => { try { Program.Main(args); } finally { done.Set(); } }); Until(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != last)) != null, "the window"); last = form; Until(() => !Status.StartsWith("Conectando"), "the first status"); }
    protected void Quit() { Do(() => Tray("Sair")); Assert.True(ended.Wait(10000), "the program did not end"); }
    protected T On<T>(Func<T> action) { return (T)form.Invoke(action); }
    protected void Do(Action action) { form.Invoke(action); }
    /// <summary>
    /// Fields are looked up by their private name; a wrong name makes GetField return null, and the
    /// call then throws.
    /// </summary>
    protected T Field<T>(string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    protected void SetField(string name, object value) { form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value); }
    protected string Status { get { return On(() => Field<Label>("status").Text); } }
    protected string Code { get { return On(() => Field<Label>("code").Text); } }
    protected bool Visible { get { return On(() => form.Visible); } }
    protected void Click(string text) { Do(() => form.Controls.OfType<Button>().First(button => button.Text == text).PerformClick()); }
    /// <summary>
    /// This does not marshal to the UI thread by itself, so callers wrap it in Do.
    /// </summary>
    protected void Tray(string text) { Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == text).PerformClick(); }

    protected string SettingsFile { get { return Path.Combine(Data, "NFSeConecta", "settings.bin"); } }
    /// <summary>
    /// The file is DPAPI-encrypted for the current user. Unprotecting it without extra entropy and
    /// parsing the UTF-8 JSON yields pcToken, bridgeKey and lastJob.
    /// </summary>
    protected Dictionary<string, object> Settings() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SettingsFile), null, DataProtectionScope.CurrentUser))); }
    protected string Key { get { return (string)Settings()["bridgeKey"]; } }
    protected static string LastJob(Dictionary<string, object> settings) { return settings.ContainsKey("lastJob") ? (string)settings["lastJob"] : ""; }

    // The phone's side of the service stand-in: queues a job with a pair code; null when the code is refused.
    protected static string Phone(string pairCode) { using (HttpClient http = new HttpClient()) { HttpResponseMessage response = http.PostAsync(Service + "/api/jobs", new StringContent(new JavaScriptSerializer().Serialize(new { pairCode, cliente = "Fulano", valor = "10,00" }))).Result; return response.IsSuccessStatusCode ? (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result)["id"] : null; } }
    /// <summary>
    /// This locks Pcs because the service handles every request under that lock. An unknown id
    /// throws, which Until treats as "not yet".
    /// </summary>
    internal static ServiceStub.Job Job(string id) { lock (ServiceStub.Pcs) return ServiceStub.Jobs[id]; }

    // The browser stand-in where the program looks for Chrome under LocalApplicationData, and what it was started with.
    protected string Browser() { string folder = Path.Combine(Data, "Google", "Chrome", "Application"); Directory.CreateDirectory(folder); File.Copy("chrome.exe", Path.Combine(folder, "chrome.exe")); return Path.Combine(folder, "chrome.log"); }
    protected static string[] Lines(string log) { return File.Exists(log) ? File.ReadAllLines(log) : new string[0]; }

    // One request to the bridge as the extension makes it; the answer's status code and body.
    protected static Tuple<int, string> Bridge(string method, string path, string key, string body = "", int length = -1) {
        using (TcpClient client = new TcpClient("127.0.0.1", 17846)) { NetworkStream stream = client.GetStream(); byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (key == null ? "" : "Authorization: Bearer " + key + "\r\n") + "Content-Length: " + (length < 0 ? content.Length : length) + "\r\n\r\n");
            // With an overridden length no body is sent, so the bridge has to answer from the
            // headers alone.
            stream.Write(head, 0, head.Length); if (length < 0) stream.Write(content, 0, content.Length);
            // The answer is read until the bridge closes the connection. For "HTTP/1.1 401 ...",
            // the second space-separated word gives 401, and the body is everything after the
            // first blank line.
            string answer = new StreamReader(stream, Encoding.UTF8).ReadToEnd(); return Tuple.Create(int.Parse(answer.Split(' ')[1]), answer.Substring(answer.IndexOf("\r\n\r\n") + 4)); }
    }
}
