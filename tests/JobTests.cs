/*
 * Follows a job from the phone to the browser extension. A job queued with the shown pair code is
 * claimed, opens the browser at the portal with the bridge key and is saved as lastJob. The bridge
 * then hands it out, takes its ack and relays its progress to the service. The tests also cover
 * refused requests and the portal button with and without a browser.
 */
using System;
using System.Threading;
using Xunit;

public sealed class JobTests : Harness {
    /// <summary>
    /// The values go into the JSON unescaped, so they must not contain quotes or backslashes.
    /// </summary>
    private static string Progress(string id, string phase, string text) { return "{\"id\": \"" + id + "\", \"phase\": \"" + phase + "\", \"text\": \"" + text + "\"}"; }

    [Fact] public void PhoneJobOpensThePortalAndAnotherWhileItRunsOrNineMinutesLaterIsAnError() {
        string log = Browser();
        Start();
        string id = Phone(Code);
        Until(() => Lines(log).Length == 1, "the browser");
        Assert.Equal(Portal + Key, Lines(log)[0]);
        Assert.Equal(id, LastJob(Settings()));
        string second = Phone(Code);
        Until(() => Job(second).State == "error", "the second job to be refused");
        // Moving the start ten minutes back puts the running job past its time limit without
        // waiting for it.
        SetField("jobStarted", DateTime.UtcNow.AddMinutes(-10));
        Until(() => Job(id).State == "error", "the first job to time out");
    }

    [Fact] public void BridgeHandsTheJobToTheExtensionAndCarriesItsProgress() {
        Start();
        string key = Key, id = Phone(Code);
        Until(() => Bridge("GET", "/job", key).Item2.Contains(id), "the job on the bridge");
        Assert.Equal(200, Bridge("POST", "/ack", key, "{\"id\": \"" + id + "\"}").Item1);
        // After the ack the same job is no longer handed out.
        Assert.Equal("{\"job\":null}", Bridge("GET", "/job", key).Item2);
        Until(() => Job(id).State == "running", "the job to run");
        Bridge("POST", "/progress", key, Progress("other", "error", "Outra"));
        // Progress carrying another id must change nothing. Since no state change can be awaited,
        // the test waits a fixed time before checking the state.
        Thread.Sleep(4000);
        Assert.Equal("running", Job(id).State);
        Bridge("POST", "/progress", key, Progress(id, "review-ready", "Confira e emita"));
        Until(() => Job(id).State == "review" && Job(id).Text == "Confira e emita", "the review");
        Until(() => LastJob(Settings()) == "", "the finished job to leave the settings");
        string next = Phone(Code);
        Until(() => Bridge("GET", "/job", key).Item2.Contains(next), "the next job once the first has ended");
        Bridge("POST", "/progress", key, Progress(next, "error", "Falhou"));
        Until(() => Job(next).State == "error", "the error");
    }

    [Fact] public void BridgeRefusesAWrongKeyALargeBodyAndOtherPaths() {
        Start();
        Assert.Equal(401, Bridge("GET", "/job", new string('0', 64)).Item1);
        // The declared length is 16385 and no body follows, so the refusal has to come from the
        // header alone.
        Assert.Equal(413, Bridge("POST", "/progress", Key, "", 16385).Item1);
        Assert.Equal(404, Bridge("GET", "/jobs", Key).Item1);
    }

    [Fact] public void OpenPortalStartsChromeOrAsksToInstallIt() {
        Start();
        Click("Abrir portal e conectar extensão");
        Assert.Equal("Instale o Google Chrome e a extensão NFS-e Automático para continuar.", Status);
        string log = Browser();
        Click("Abrir portal e conectar extensão");
        Until(() => Lines(log).Length == 1, "the browser");
        Assert.Equal(Portal + Key, Lines(log)[0]);
    }
}
