/*
 * Tests LicenseService against a ServidorLicencias web app started on a loopback port. The tests
 * check that a refused activation or trial throws the server's message and that a trial without
 * privacy consent throws before any connection. They also check that status checks report no
 * licence. Each test instance has its own temporary folder, whose license-state.json path goes to
 * every service it builds. xUnit runs InitializeAsync before each test and DisposeAsync after it,
 * so the server starts first and the folder is removed last.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Models;
using SistemaPesaje.Application.Services;
using Xunit;

namespace SistemaPesaje.Tests;

/// <summary>
/// The licence job against the stand-in server (stubs/ServidorLicenciasStandIn) on a loopback
/// port: every request is refused through the real HTTP exchange. No test makes a licence.
/// </summary>
public sealed class LicenseServiceTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "licencia-tests-" + Guid.NewGuid().ToString("N"));
    private WebApplication _standIn = null!;
    private string _standInUrl = "";

    private string StatePath => Path.Combine(_folder, "license-state.json");

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the system choose a free port, so the real address is read from
        // Urls only after StartAsync has bound it.
        _standIn = ServidorLicencias.Crear(new[] { "--urls", "http://127.0.0.1:0" });
        await _standIn.StartAsync();
        _standInUrl = _standIn.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        await _standIn.DisposeAsync();
        // The folder is created only when something writes into it, so it may not exist here.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    private LicenseService Servicio(string baseUrl) => new(new LicenseSettings
    {
        ApiBaseUrl = baseUrl + "/api/v1",
        TrialActivationUrl = baseUrl + "/api/activar-prueba.php",
        TimeoutSeconds = 5
    }, StatePath);

    private static TrialActivationRequest Solicitud(bool privacidad) => new()
    {
        FullName = "Prueba", CompanyName = "Empacadora", Email = "prueba@example.com", Phone = "000",
        AcceptedPrivacy = privacidad
    };

    /// <summary>
    /// Takes a free port from the system and releases it at once, which gives a URL where nothing
    /// is listening.
    /// </summary>
    private static string PuertoCerrado()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task ActivateAsync_RefusedByServer_ThrowsServerMessageAndStoresNothing()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Servicio(_standInUrl).ActivateAsync("NO-ES-UNA-CLAVE"));

        Assert.Equal(ServidorLicencias.Mensaje, ex.Message);
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task StartTrialAsync_RefusedByServer_ThrowsServerMessageAndStoresNothing()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Servicio(_standInUrl).StartTrialAsync(Solicitud(true)));

        Assert.Equal(ServidorLicencias.Mensaje, ex.Message);
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task StartTrialAsync_WithoutPrivacyConsent_RefusesWithoutRequest()
    {
        // This listener is started but never accepts, so Pending later shows whether the service
        // tried to connect before refusing.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Servicio(url).StartTrialAsync(Solicitud(false)));

            Assert.Contains("aviso de privacidad", ex.Message);
            Assert.False(listener.Pending());
            Assert.False(File.Exists(StatePath));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task GetStatusAsync_NoStateFile_NoLicense()
    {
        var status = await Servicio(_standInUrl).GetStatusAsync();

        Assert.False(status.HasLicense);
        Assert.False(status.IsTrial);
        Assert.NotEmpty(status.Message);
    }

    /// <summary>
    /// The state file holds a never-activated LicenseInfo ("{}": no key, NOT_ACTIVATED, never
    /// validated), so validation runs; refused or unreachable, nothing is granted or thrown.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task GetStatusAsync_StoredStateNotConfirmed_NoLicenseAndNoThrow(bool servidorResponde)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(StatePath, "{}");

        // When true, the request reaches the running server; when false, it goes to a closed port,
        // where the message must mention the licence server.
        var status = await Servicio(servidorResponde ? _standInUrl : PuertoCerrado()).GetStatusAsync();

        Assert.False(status.HasLicense);
        Assert.False(status.CanCapture);
        if (servidorResponde)
            Assert.Equal(ServidorLicencias.Mensaje, status.Message);
        else
            Assert.Contains("servidor de licencias", status.Message);
    }
}
