// Stand-in for the NFS-e Conecta web service (https://service.example), which can't be had here. It keeps
// everything in memory: it registers PCs, pairs each with a phone through a pair code, queues the phone's jobs
// for the PC whose current code they carry, hands them out on poll and records their progress. It also serves
// the update manifest from updates.json beside it, or from FILE when one is given. Usage: ServiceStub.exe PORT [FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class ServiceStub {
    internal sealed class Pc { public string MachineName, PairCode; public readonly Queue<Dictionary<string, object>> Queue = new Queue<Dictionary<string, object>>(); }
    internal sealed class Job { public Pc Pc; public string State = "queued", Text = ""; }
    internal static readonly Dictionary<string, Pc> Pcs = new Dictionary<string, Pc>();
    internal static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>();
    private static string manifest;

    private static string Str(Dictionary<string, object> data, string key) { return data.ContainsKey(key) && data[key] != null ? Convert.ToString(data[key]) : ""; }
    private static string NewKey(int size) { byte[] bytes = new byte[size]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return BitConverter.ToString(bytes).Replace("-", ""); }
    internal static void Main(string[] args) {
        manifest = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json");
        HttpListener listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/"); listener.Start(); Console.WriteLine("Serviço de teste em http://127.0.0.1:" + args[0] + "/");
        while (true) { HttpListenerContext context = listener.GetContext(); int status = 200; object result;
            try { string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(); Dictionary<string, object> data = text.Trim() == "" ? new Dictionary<string, object>() : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); lock (Pcs) result = Handle(context.Request, data, ref status); }
            catch (Exception e) { status = 400; result = new { error = e.Message }; }
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result)); context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8"; context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + status);
        }
    }
    private static object Handle(HttpListenerRequest request, Dictionary<string, object> data, ref int status) { string path = request.Url.AbsolutePath; bool post = request.HttpMethod == "POST"; Job job;
        if (!post && path == "/updates.json") return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(manifest));
        if (post && path == "/api/register") { string token = NewKey(32); Pcs[token] = new Pc { MachineName = Str(data, "machineName"), PairCode = NewKey(4) }; return new { pcToken = token, pairCode = Pcs[token].PairCode }; }
        // The phone's side: it queues a job with the code it read from the QR, then asks for the job's state by id.
        if (post && path == "/api/jobs") { Pc target = Pcs.Values.FirstOrDefault(pc => Str(data, "pairCode") != "" && pc.PairCode == Str(data, "pairCode")); if (target == null) { status = 404; return new { error = "Código de pareamento inválido." }; }
            string id = NewKey(8).ToLowerInvariant(); data.Remove("pairCode"); data["id"] = id; target.Queue.Enqueue(data); Jobs[id] = new Job { Pc = target }; return new { id }; }
        if (!post && path.StartsWith("/api/jobs/")) { if (!Jobs.TryGetValue(path.Substring(10), out job)) { status = 404; return new { error = "Solicitação não encontrada." }; } return new { id = path.Substring(10), state = job.State, text = job.Text }; }
        string auth = request.Headers["Authorization"] ?? ""; Pc current;
        if (!path.StartsWith("/api/pc/") || !post) { status = 404; return new { error = "Endereço inválido." }; }
        if (!auth.StartsWith("Bearer ") || !Pcs.TryGetValue(auth.Substring(7), out current)) { status = 401; return new { error = "Não autorizado." }; }
        // A new code replaces the previous pairing: the old code no longer queues jobs.
        if (path == "/api/pc/pair") { current.PairCode = NewKey(4); return new { pairCode = current.PairCode }; }
        if (path == "/api/pc/poll") return new { job = current.Queue.Count > 0 ? current.Queue.Dequeue() : null };
        if (path == "/api/pc/progress") { if (!Jobs.TryGetValue(Str(data, "id"), out job) || job.Pc != current) { status = 404; return new { error = "Solicitação não encontrada." }; } job.State = Str(data, "state"); job.Text = Str(data, "text"); return new { ok = true }; }
        status = 404; return new { error = "Endereço inválido." };
    }
}
