using System.Net;
using System.Net.Sockets;
using Xunit;

public sealed class WindowTests : Harness {
    [Fact] public void ClosingHidesTheWindowAndTheTrayShowsOrEndsIt() {
        Start();
        Do(() => form.Close());
        Assert.False(Visible);
        Assert.Equal(401, Bridge("GET", "/job", null).Item1);
        Do(() => Tray("Abrir"));
        Assert.True(Visible);
        Quit();
        TcpListener port = new TcpListener(IPAddress.Loopback, 17846); port.Start(); port.Stop();
    }
}
