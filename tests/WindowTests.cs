/*
 * Checks the window's own controls. The update check reports the newest version, a version under
 * review, a failure, or a job still running. The startup box writes and removes the Run registry
 * value. Closing the window only hides it, while the tray can show it again or end the program,
 * which frees the bridge port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public sealed class WindowTests : Harness {
    /// <summary>
    /// CreateSubKey opens the current user's Run key, creating it when it is missing.
    /// </summary>
    private static RegistryKey Run() { return Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); }
    private static object RunValue() { using (RegistryKey run = Run()) return run.GetValue("NFSeConecta"); }
    private void Check(string expected) { Click("Verificar atualizações"); Until(() => Status == expected, expected); }

    [Fact] public void UpdateCheckTellsNewestUnderReviewFailureOrThatAJobRuns() {
        Start();
        // The service reads this file on each request, so rewriting it changes the next check's
        // answer.
        File.WriteAllText(Manifest, "{\"pc\": {\"available\": true, \"version\": \"1.1.0\"}}");
        Check("Você está usando a versão mais recente.");
        File.WriteAllText(Manifest, "{\"pc\": {\"available\": false, \"version\": \"1.2.0\"}}");
        Check("A versão Windows está em revisão.");
        Environment.SetEnvironmentVariable("CONECTA_SERVICE", Dead());
        Check("Não foi possível verificar a atualização. Tente novamente mais tarde.");
        Environment.SetEnvironmentVariable("CONECTA_SERVICE", Service);
        string id = Phone(Code);
        Until(() => LastJob(Settings()) == id, "the job");
        Check("Conclua a solicitação atual antes de verificar atualizações.");
    }

    [Fact] public void StartWithWindowsWritesTheRunValueAndTheBoxShowsIt() {
        // The value is removed first, without throwing if absent, so the box starts unchecked.
        using (RegistryKey run = Run()) run.DeleteValue("NFSeConecta", false);
        Start();
        Do(() => Field<CheckBox>("startup").Checked = true);
        Assert.Equal("\"" + Application.ExecutablePath + "\" --background", RunValue());
        Quit();
        Start();
        Assert.True(On(() => Field<CheckBox>("startup").Checked));
        Do(() => Field<CheckBox>("startup").Checked = false);
        Assert.Null(RunValue());
    }

    [Fact] public void ClosingHidesTheWindowAndTheTrayShowsOrEndsIt() {
        Start();
        // Close hides the window; the bridge still answers, as the 401 that follows shows.
        Do(() => form.Close());
        Assert.False(Visible);
        Assert.Equal(401, Bridge("GET", "/job", null).Item1);
        Do(() => Tray("Abrir"));
        Assert.True(Visible);
        FormClosingEventArgs shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        // Calling the handler directly with a shutdown reason shows it does not cancel that close,
        // without actually closing the form.
        Do(() => typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { shutdown }));
        Assert.False(shutdown.Cancel);
        Quit();
        // Start throws if the port is still held, so this proves that quitting released the bridge
        // port.
        TcpListener port = new TcpListener(IPAddress.Loopback, 17846); port.Start(); port.Stop();
    }
}
