using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Services;

/// <summary>
/// Licence check against the licence server. Only the server's answer grants a licence; the
/// state file keeps the LicenseInfo it last granted. The vendor's protocol is not in the code:
/// the paths "activate"/"validate" under ApiBaseUrl and the JSON answer
/// { success, message, license } are this service's own.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly LicenseSettings _settings;
    private readonly string _stateFilePath;
    private readonly HttpClient _http;
    private readonly string _machineHash =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

    public LicenseService(LicenseSettings settings, string stateFilePath)
    {
        _settings = settings;
        _stateFilePath = stateFilePath;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds) };
    }

    /// <summary>
    /// Never throws: App closes the program on any start-up exception, so every failure becomes a
    /// status without licence and a message.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync()
    {
        try
        {
            if (!File.Exists(_stateFilePath))
                return SinLicencia("Sin licencia activa.");

            var stored = JsonSerializer.Deserialize<LicenseInfo>(await File.ReadAllTextAsync(_stateFilePath), JsonOptions)
                         ?? throw new InvalidOperationException("El estado de la licencia guardado está vacío.");

            try
            {
                var license = await SolicitarAsync(Url("validate"), new
                {
                    _settings.ProductCode,
                    stored.LicenseKey,
                    MachineHash = _machineHash
                });
                return Guardar(license, "Licencia validada con el servidor.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Unreachable server: the licence holds offline only for the grace days.
                var graceDays = stored.OfflineGraceDays > 0 ? stored.OfflineGraceDays : _settings.OfflineGraceDaysFallback;
                var graceEnd = stored.LastSuccessfulValidationUtc.AddDays(graceDays);
                if (graceEnd <= DateTime.UtcNow)
                    return SinLicencia("No se pudo contactar el servidor de licencias y terminó el periodo sin conexión.");

                stored.IsOnlineValidated = false;
                stored.IsWithinGracePeriod = true;
                return Estado(stored, $"Sin conexión con el servidor de licencias; vigente sin validar hasta {graceEnd.ToLocalTime():dd/MM/yyyy}.");
            }
        }
        catch (Exception ex)
        {
            return SinLicencia(ex.Message);
        }
    }

    public async Task<LicenseStatus> ActivateAsync(string licenseKey)
    {
        var license = await SolicitarOExplicarAsync(Url("activate"), new
        {
            _settings.ProductCode,
            LicenseKey = licenseKey,
            MachineHash = _machineHash,
            Environment.MachineName
        });
        return Guardar(license, "Licencia activada.");
    }

    public async Task<LicenseStatus> StartTrialAsync(TrialActivationRequest request)
    {
        // The privacy notice says the trial cannot start without consent, so nothing is sent.
        if (!request.AcceptedPrivacy)
            throw new InvalidOperationException("Debes aceptar el aviso de privacidad para iniciar la prueba gratuita.");

        var license = await SolicitarOExplicarAsync(_settings.TrialActivationUrl, new
        {
            request.FullName,
            request.CompanyName,
            request.Email,
            request.Phone,
            request.AcceptedPrivacy,
            request.AcceptedMarketing,
            _settings.ProductCode,
            MachineHash = _machineHash,
            Environment.MachineName
        });
        return Guardar(license, "Prueba gratuita activada.");
    }

    private string Url(string path) => _settings.ApiBaseUrl.TrimEnd('/') + "/" + path;

    /// <summary>
    /// Returns the licence the server grants; a refusal throws InvalidOperationException with the
    /// server's message, an unreachable server lets HttpRequestException/TaskCanceledException out.
    /// </summary>
    private async Task<LicenseInfo> SolicitarAsync(string url, object payload)
    {
        using var response = await _http.PostAsJsonAsync(url, payload, JsonOptions);
        Respuesta? respuesta;
        try
        {
            respuesta = await response.Content.ReadFromJsonAsync<Respuesta>(JsonOptions);
        }
        catch (JsonException)
        {
            respuesta = null;
        }

        if (response.IsSuccessStatusCode && respuesta is { Success: true, License: not null })
            return respuesta.License;

        throw new InvalidOperationException(string.IsNullOrWhiteSpace(respuesta?.Message)
            ? $"El servidor de licencias rechazó la solicitud (HTTP {(int)response.StatusCode})."
            : respuesta.Message);
    }

    private async Task<LicenseInfo> SolicitarOExplicarAsync(string url, object payload)
    {
        try
        {
            return await SolicitarAsync(url, payload);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException($"No se pudo contactar el servidor de licencias: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Stores a licence the server has just granted or confirmed, and returns its status.
    /// </summary>
    private LicenseStatus Guardar(LicenseInfo license, string message)
    {
        license.LastValidatedAtUtc = license.LastSuccessfulValidationUtc = DateTime.UtcNow;
        license.IsOnlineValidated = true;
        license.IsWithinGracePeriod = false;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFilePath))!);
        File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(license, JsonOptions));
        return Estado(license, message);
    }

    private static LicenseStatus Estado(LicenseInfo license, string message)
    {
        DateTime? expires = license.ExpiresAtUtc is { } e
            ? (e.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(e, DateTimeKind.Utc) : e.ToUniversalTime())
            : null;
        return new LicenseStatus
        {
            License = license,
            IsTrial = string.Equals(license.Mode, "Trial", StringComparison.OrdinalIgnoreCase),
            ExpiresAtUtc = expires,
            IsExpired = expires < DateTime.UtcNow,
            Message = message
        };
    }

    private static LicenseStatus SinLicencia(string message) => new() { License = null, Message = message };

    private sealed class Respuesta
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public LicenseInfo? License { get; set; }
    }
}
