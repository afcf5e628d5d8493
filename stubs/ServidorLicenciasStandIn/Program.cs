// STAND-IN, not the vendor's licence server. The real licence server (License.ApiBaseUrl and
// License.TrialActivationUrl) cannot be had here, so this small program takes its place for
// local runs and tests. It refuses every request (activation, validation, free trial, any path)
// with HTTP 403 and { "success": false, "message": ... }; it never grants a licence.
// Start it on loopback only:
//   dotnet run --project stubs/ServidorLicenciasStandIn -- --urls http://127.0.0.1:5080

ServidorLicencias.Crear(args).Run();

public static class ServidorLicencias
{
    public const string Mensaje =
        "Servidor de licencias de prueba (stand-in): no concede licencias; la solicitud fue rechazada.";

    public static WebApplication Crear(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.Run(context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return context.Response.WriteAsJsonAsync(new { success = false, message = Mensaje });
        });
        return app;
    }
}
