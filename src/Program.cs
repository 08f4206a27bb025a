using System;
using System.IO;
using System.Windows.Forms;

internal static class Program {
    // The web service's address. CONECTA_SERVICE points the program at another one, such as the stand-in in stubs/.
    public static string Service { get { return Environment.GetEnvironmentVariable("CONECTA_SERVICE") ?? "https://service.example"; } }
    // The per-user folder that holds settings.bin.
    public static string Folder { get { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NFSeConecta"); Directory.CreateDirectory(folder); return folder; } }
    // --background is what the startup checkbox writes into the Run value: the window then starts hidden in the tray.
    [STAThread] internal static void Main(string[] args) { Application.EnableVisualStyles(); Application.Run(new ConectaForm(Array.IndexOf(args, "--background") >= 0)); }
}
