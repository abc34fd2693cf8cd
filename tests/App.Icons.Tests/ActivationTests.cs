using System.Net;
using System.Net.Sockets;

public class ActivationTests
{
    [Fact]
    public async Task IdThatIsNotAGuidIsInvalidWithoutARequest()
    {
        // No server address is set, so any request would throw.
        File.Delete(Path.Combine(FMEasyMode.Settings.Folder, "license-server.txt"));

        Assert.Equal(ActivationResult.Invalid, await ActivationService.ActivateAsync("not-a-licence", false));
    }

    [Fact]
    public async Task StandInServerRefusesAndNothingIsStored()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string address = $"http://localhost:{port}/";
        using HttpListener server = LicenseServer.Start(address);
        TestFolder.WritePreference("license-server.txt", address);

        Assert.NotEqual(ActivationResult.Success, await ActivationService.ActivateAsync(Guid.NewGuid().ToString(), false));
        Assert.False(ActivationService.oc());
        Assert.False(await ActivationService.VerifyAsync());
    }
}
