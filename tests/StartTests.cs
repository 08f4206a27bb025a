/*
 * Covers how the program starts: hidden in the background, a first start that registers and shows
 * an expiring pair code, a later start that reads saved settings and reports an interrupted job,
 * replacing the pair code, and a service that cannot be reached.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

public sealed class StartTests : Harness {
    [Fact] public void BackgroundStartsHiddenWithTheBridgeAnswering() {
        Start("--background");
        Until(() => !Visible, "the window to hide");
        // A 401 to a keyless request shows the bridge is listening while the window is hidden.
        Assert.Equal(401, Bridge("GET", "/job", null).Item1);
    }

    [Fact] public void FirstStartRegistersSavesEncryptedSettingsAndShowsTheCodeUntilItExpires() {
        Start();
        Assert.True(Visible);
        string token = (string)Settings()["pcToken"];
        ServiceStub.Pc pc; lock (ServiceStub.Pcs) pc = ServiceStub.Pcs[token];
        Assert.Equal(Environment.MachineName, pc.MachineName);
        Assert.Equal(pc.PairCode, Code);
        Assert.Matches("^[a-f0-9]{64}$", Key);
        // The raw file does not hold the token as plain text, because it is stored encrypted.
        Assert.DoesNotContain(token, Encoding.UTF8.GetString(File.ReadAllBytes(SettingsFile)));
        Assert.NotNull(On(() => Field<PictureBox>("pairingQr").Image));
        Assert.InRange(Field<DateTime>("qrExpires") - DateTime.UtcNow, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));
        // Setting the expiry to now makes the code expire without waiting five minutes.
        SetField("qrExpires", DateTime.UtcNow);
        Until(() => Code == "QR expirado", "the QR to expire");
        Assert.Null(On(() => Field<PictureBox>("pairingQr").Image));
    }

    [Fact] public void LaterStartReadsTheSettingsAndReportsTheSavedJobAsInterrupted() {
        Start();
        string id = Phone(Code);
        Until(() => LastJob(Settings()) == id, "the job to be claimed and saved");
        Quit();
        Start();
        // The saved settings are reused, so no new registration or code is shown.
        Assert.Equal("Já configurado", Code);
        Until(() => Job(id).State == "error", "the saved job to be reported");
        Until(() => LastJob(Settings()) == "", "the reported job to leave the settings");
    }

    [Fact] public void NewQrCodeReplacesThePairingAndItsFailureIsShown() {
        Start();
        string old = Code;
        Click("Gerar novo QR code");
        Until(() => Code != old, "the new code");
        Assert.NotNull(Phone(Code));
        // A new code replaces the pairing, so the service now refuses the old code.
        Assert.Null(Phone(old));
        Environment.SetEnvironmentVariable("CONECTA_SERVICE", Dead());
        Click("Gerar novo QR code");
        Until(() => Status.StartsWith("Não foi possível gerar o código"), "the failure status");
    }

    [Fact] public void UnreachableServiceSaysItCouldNotConnect() {
        Environment.SetEnvironmentVariable("CONECTA_SERVICE", Dead());
        Start();
        Assert.StartsWith("Não foi possível conectar", Status);
        Click("Abrir portal e conectar extensão");
        // Without a connection the button only reports that the browser link is not ready and
        // starts nothing.
        Assert.Equal("A conexão com o navegador ainda não está pronta.", Status);
    }
}
