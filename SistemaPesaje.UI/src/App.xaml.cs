/*
 * Holds the application's shared state as static members: the loaded settings, the license status,
 * the chosen database provider, the repositories and services built from them, and one serial
 * scale connection. Startup first hooks the exception logging, then loads settings, reads the
 * license status and runs UpdateSettingsAsync, which picks SQLite or the SQL-backed provider,
 * builds repositories and sets the station context before the main window appears. Each
 * Create*Repository factory reads DatabaseProvider when it is called, so it follows the latest
 * selection. Changes are announced through static events raised on the UI dispatcher, and errors
 * go to a daily log file under local application data.
 */
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Models;
using SistemaPesaje.Application.Services;
using SistemaPesaje.Data.Repositories;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Data.Sqlite.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AppSettings = SistemaPesaje.Application.Configuration.AppSettings;

namespace SistemaPesaje.UI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// A single scale connection shared by every module for the whole process. It is connected
        /// and disconnected through ConectarBasculaDesdeConfiguracion and disposed in OnExit.
        /// </summary>
        public static IBasculaService Bascula { get; } = new BasculaSerialService();

        // Settings globales
        public static AppSettings Settings { get; private set; } = new AppSettings();
        /// <summary>
        /// Stays null until OnStartup creates it with the license settings and the license file
        /// path.
        /// </summary>
        public static ILicenseService? LicenseService { get; private set; }
        /// <summary>
        /// Starts as a default instance and is replaced in OnStartup and ApplyLicenseStatusAsync.
        /// UpdateSettingsAsync reads HasLicense to decide whether to touch the database at all.
        /// </summary>
        public static LicenseStatus LicenseStatus { get; private set; } = new();
        /// <summary>
        /// Every Create*Repository factory branches on this value's Provider, so it must be
        /// selected before any repository is built.
        /// </summary>
        public static DatabaseProviderSelection DatabaseProvider { get; private set; } = new();

        // Repositorios y servicios globales (se crean al iniciar)
        public static IReportesRepository? ReportesRepo { get; private set; }
        /// <summary>
        /// These are assigned only inside the licensed path of UpdateSettingsAsync. If a later step
        /// throws, they keep whatever was assigned before the failure.
        /// </summary>
        public static IProveedorRepository? ProveedorRepo { get; private set; }
        public static IPesajeService? PesajeService { get; private set; }
        /// <summary>
        /// True only after provider selection, repository creation and station initialization all
        /// succeed. It is false when there is no license or when any of those steps throws.
        /// </summary>
        public static bool IsDatabaseAvailable { get; private set; }
        /// <summary>
        /// Holds a user-facing reason when the database is unavailable and is cleared to null on
        /// success.
        /// </summary>
        public static string? LastDatabaseError { get; private set; }

        /// <summary>
        /// Each of these events is raised through Dispatcher.Invoke, so handlers run on the UI
        /// thread. They are not raised at all when there is no current Application.
        /// </summary>
        public static event Action? SettingsChanged;
        public static event Action? TarasChanged;
        public static event Action? ProveedoresChanged;
        public static event Action? LicenseStatusChanged;

        /// <summary>
        /// Recomputed on every access, so the yyyyMMdd stamp starts a new file each day without any
        /// rollover code.
        /// </summary>
        private static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SistemaPesaje", "logs", $"error_{DateTime.Now:yyyyMMdd}.log");

        #region Captura detallada de errores

        /// <summary>
        /// The directory is created on every call, so a deleted logs folder is simply recreated.
        /// Any I/O failure is swallowed, so logging never throws from inside the exception handlers
        /// that call it.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch
            {
                // ignore logging errors
            }
        }

        /// <summary>
        /// Puts the origin label first, then the full exception text with its stack trace, then a
        /// separator line so entries stay apart in the shared file.
        /// </summary>
        private static void Log(Exception ex, string origen)
        {
            Log($"{origen}\n{ex}\n----------------------");
        }

        /// <summary>
        /// Engancha los manejadores de excepciones globales para detectar
        /// excepciones no controladas, que suelen causar el cierre silencioso.
        /// </summary>
        private void WireGlobalExceptionHandlers()
        {
            // Covers exceptions thrown on the UI thread.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Covers exceptions from other threads. This handler can only log, because the process
            // still terminates.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Covers faulted tasks whose exception was never awaited or read.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log(e.Exception, "DispatcherUnhandledException");
            MessageBox.Show(
                "Ocurrió un error inesperado.\n\nSe generó un log en:\n" + LogPath +
                "\n\nDetalle:\n" + e.Exception.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception as handled keeps the application running after the user closes
            // the message box.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a non-Exception value gets a plain log line.
            if (e.ExceptionObject is Exception ex)
            {
                Log(ex, "AppDomain.UnhandledException");
            }
            else
            {
                Log("AppDomain.UnhandledException (ExceptionObject no es Exception).");
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Log(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Marks the exception as observed so the runtime's escalation policy does not apply to
            // it.
            e.SetObserved();
        }
        #endregion

        /// <summary>
        /// Actualiza los settings globales y recrea los repositorios/servicios.
        /// </summary>
        public static void UpdateSettings(AppSettings newSettings)
        {
            // Fire-and-forget. The task is discarded, so IsDatabaseAvailable and the repositories
            // may not be updated yet when this returns. Callers that need the result should await
            // UpdateSettingsAsync.
            _ = UpdateSettingsAsync(newSettings);
        }

        public static async Task UpdateSettingsAsync(AppSettings newSettings)
        {
            // The settings are stored before the license check, so even the unlicensed path keeps
            // the new values.
            Settings = newSettings;
            // Without a license, no database is opened. The station context gets a placeholder
            // with EstacionId 0 built from the settings, so the UI still has station data.
            if (!LicenseStatus.HasLicense)
            {
                IsDatabaseAvailable = false;
                LastDatabaseError = "Activa una licencia o inicia la prueba gratis para habilitar la base de datos.";
                SistemaPesaje.UI.Context.EstacionContext.Set(new SistemaPesaje.Domain.Entities.Estacion
                {
                    EstacionId = 0,
                    Codigo = Settings.Estacion.Codigo,
                    Nombre = Settings.Estacion.Nombre,
                    Ubicacion = Settings.Estacion.Ubicacion
                });
                // Invoke is synchronous, so this caller waits until all SettingsChanged handlers
                // finish on the UI thread.
                System.Windows.Application.Current?.Dispatcher.Invoke(() => SettingsChanged?.Invoke());
                return;
            }

            try
            {
                // The selector chooses between the configured connection and the local demo file
                // using both settings and license status. The result has to exist before the
                // factories below run.
                DatabaseProvider = new DefaultDatabaseProviderSelector(DemoDatabasePath).Select(Settings, LicenseStatus);
                if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
                {
                    // Creates the folder first, because SQLite needs the database file's directory
                    // to exist before it can open the file.
                    Directory.CreateDirectory(Path.GetDirectoryName(DatabaseProvider.DataFilePath)!);
                    var sqliteFactory = new SqliteConnectionFactory(DatabaseProvider.ConnectionString);
                    // Prepares the SQLite database before any repository created below uses it.
                    await new SqliteDemoDatabaseInitializer(sqliteFactory).InitializeAsync();
                }
                ReportesRepo = CreateReportesRepository();
                ProveedorRepo = CreateProveedorRepository();
                PesajeService = new PesajeService(CreatePesajeRepository());

                // Inicializar estación
                var estacionRepo = CreateEstacionRepository();
                var estacionService = new EstacionService(estacionRepo);

                // Returns the station entity that becomes the shared station context for the rest
                // of the UI.
                var estacion = await estacionService.InicializarAsync(
                    Settings.Estacion.Codigo,
                    Settings.Estacion.Nombre,
                    Settings.Estacion.Ubicacion
                );

                SistemaPesaje.UI.Context.EstacionContext.Set(estacion);

                IsDatabaseAvailable = true;
                LastDatabaseError = null;
                Log("Conexión a base de datos inicializada correctamente.");
            }
            catch (Exception ex)
            {
                // Any failure here, including during station initialization, falls back to the
                // same EstacionId 0 placeholder used in the unlicensed path. ex.Message becomes
                // the detail shown at startup.
                IsDatabaseAvailable = false;
                LastDatabaseError = ex.Message;
                SistemaPesaje.UI.Context.EstacionContext.Set(new SistemaPesaje.Domain.Entities.Estacion
                {
                    EstacionId = 0,
                    Codigo = Settings.Estacion.Codigo,
                    Nombre = Settings.Estacion.Nombre,
                    Ubicacion = Settings.Estacion.Ubicacion
                });
                Log(ex, "Error inicializando base de datos en UpdateSettingsAsync()");
            }

            // This only loads the scale settings. The serial port is opened later, on demand,
            // through ConectarBasculaDesdeConfiguracion.
            Log("Configuración de báscula cargada. La conexión serial permanece manual desde los módulos o Configuración.");
            System.Windows.Application.Current?.Dispatcher.Invoke(() => SettingsChanged?.Invoke());
        }

        /// <summary>
        /// Rebuilds the database state for the new license first. Because of this order,
        /// SettingsChanged handlers run before LicenseStatusChanged handlers.
        /// </summary>
        public static async Task ApplyLicenseStatusAsync(LicenseStatus status)
        {
            LicenseStatus = status;
            await UpdateSettingsAsync(Settings);
            System.Windows.Application.Current?.Dispatcher.Invoke(() => LicenseStatusChanged?.Invoke());
        }

        /// <summary>
        /// Lets other windows broadcast catalog changes so any open view can reload them on the UI
        /// thread.
        /// </summary>
        public static void NotifyTarasChanged()
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() => TarasChanged?.Invoke());
        }

        public static void NotifyProveedoresChanged()
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() => ProveedoresChanged?.Invoke());
        }

        /// <summary>
        /// Each factory call builds a new repository with its own connection factory. SQLite uses
        /// the selected provider's connection string, and every other provider uses
        /// Settings.Database.ConnectionString. The factories below follow the same pattern.
        /// </summary>
        public static IEstacionRepository CreateEstacionRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteEstacionRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new EstacionRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static IProveedorRepository CreateProveedorRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteProveedorRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new ProveedorRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static IPesajeRepository CreatePesajeRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqlitePesajeRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new PesajeRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static ILoteRepository CreateLoteRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteLoteRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new LoteRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static ITaraRepository CreateTaraRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteTaraRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new TaraRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static ICajaRepository CreateCajaRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteCajaRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new CajaRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static ITipoMangoRepository CreateTipoMangoRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteTipoMangoRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new TipoMangoRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        /// <summary>
        /// Unlike the ReportesRepo property, which holds the instance built in UpdateSettingsAsync,
        /// this returns a fresh instance on every call.
        /// </summary>
        public static IReportesRepository CreateReportesRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteReportesRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new ReportesRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static IClienteRepository CreateClienteRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteClienteRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new ClienteRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static ICausaBorradoRepository CreateCausaBorradoRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteCausaBorradoRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new CausaBorradoRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static ISalidasRepository CreateSalidasRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteSalidasRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new SalidasRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        public static IEmbarquesRepository CreateEmbarquesRepository()
        {
            if (DatabaseProvider.Provider == DatabaseProviderKind.Sqlite)
            {
                return new SqliteEmbarquesRepository(new SqliteConnectionFactory(DatabaseProvider.ConnectionString));
            }
            return new EmbarquesRepository(new DbConnectionFactory(Settings.Database.ConnectionString));
        }

        /// <summary>
        /// Returns true when Tipo is "Serial" in any letter case, or when any non-blank Puerto is
        /// set. For example, Tipo "TCP" with Puerto "COM3" gives true, and a null settings object
        /// gives false.
        /// </summary>
        private static bool DebeUsarBasculaSerial(BasculaSettings? bascula)
        {
            if (bascula == null)
            {
                return false;
            }

            if (string.Equals(bascula.Tipo, "Serial", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(bascula.Puerto);
        }

        /// <summary>
        /// Sorts by the number formed from all digits in the name, so COM3 (3) comes before COM10
        /// (10). Names with no digits, or whose digits overflow int, get int.MaxValue and go last,
        /// with ties broken by name ignoring case.
        /// </summary>
        public static IReadOnlyList<string> ObtenerPuertosBascula()
        {
            return SerialPort.GetPortNames()
                .OrderBy(nombre =>
                {
                    if (int.TryParse(new string((nombre ?? string.Empty).Where(char.IsDigit).ToArray()), out var numero))
                    {
                        return numero;
                    }

                    return int.MaxValue;
                })
                .ThenBy(nombre => nombre, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static string ConectarBasculaDesdeConfiguracion(string? puertoSeleccionado = null, bool forzarReconectar = false)
        {
            // A blank selection falls back to the saved port. Both values are trimmed before they
            // are compared.
            var puerto = string.IsNullOrWhiteSpace(puertoSeleccionado)
                ? Settings.Bascula.Puerto?.Trim()
                : puertoSeleccionado.Trim();

            // Compared before the saved port is overwritten. For example, saved "COM3" with
            // selected "com3" is not a change, but saved "COM3" with selected "COM4" is.
            bool cambioPuerto = !string.Equals(
                Settings.Bascula.Puerto?.Trim(),
                puerto,
                StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(puerto))
            {
                // Changes only the in-memory settings. Nothing here writes them to disk.
                Settings.Bascula.Puerto = puerto;
            }

            // An open connection is dropped when a reconnect is forced or the port changed, so the
            // Connect below targets the new port.
            if ((forzarReconectar || cambioPuerto) && Bascula.IsConnected)
            {
                Bascula.Disconnect();
            }

            // Reached only when the port is unchanged and no reconnect was forced, so the existing
            // connection is reused.
            if (Bascula.IsConnected)
            {
                return "La báscula ya está conectada.";
            }

            if (string.IsNullOrWhiteSpace(puerto))
            {
                throw new InvalidOperationException("No hay un puerto COM configurado. Revísalo en Configuración.");
            }

            try
            {
                // Values that fail to parse, or are null, fall back to Parity.None and
                // StopBits.One.
                var parity = Enum.TryParse<Parity>(Settings.Bascula.Parity, out var parsedParity) ? parsedParity : Parity.None;
                var stopBits = Enum.TryParse<StopBits>(Settings.Bascula.StopBits, out var parsedStopBits) ? parsedStopBits : StopBits.One;
                // The setting stores escapes as text, for example backslash r backslash n, which
                // become real CR and LF characters here. A null setting defaults to CR LF.
                var newLine = (Settings.Bascula.NewLine ?? "\\r\\n").Replace("\\r", "\r").Replace("\\n", "\n");

                Bascula.Connect(
                    puerto,
                    Settings.Bascula.Baudios,
                    parity,
                    Settings.Bascula.DataBits,
                    stopBits,
                    newLine);

                Log($"Báscula conectada manualmente desde módulo. Puerto={puerto}");
                return $"Báscula conectada en {puerto}.";
            }
            catch (Exception ex)
            {
                Log(ex, "Error conectando báscula manualmente desde módulo");
                // The original exception is kept as the inner exception, and the message carries
                // its text for display.
                throw new InvalidOperationException($"No fue posible conectar la báscula: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// An async void override, so every exception must be caught inside; the surrounding try
        /// does that after the handlers are wired.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Enganchar captura de excepciones globales desde el primer momento
            WireGlobalExceptionHandlers();

            base.OnStartup(e);

            try
            {
                Log("=== Inicio de aplicación ===");

                // Cargar settings desde appsettings.json
                Settings = AppSettingsLoader.Load();
                Log("Settings cargados OK.");
                LicenseService = new LicenseService(Settings.License, LicenseFilePath);
                // The license status must be known before UpdateSettingsAsync, because it decides
                // whether any database is opened.
                LicenseStatus = await LicenseService.GetStatusAsync();

                // Inicializar repositorios / servicios / estación
                await UpdateSettingsAsync(Settings);

                // The main window opens even when the database failed, so the user can fix the
                // connection from Configuración.
                var main = new MainWindow();
                main.Show();
                Log("MainWindow mostrada OK.");

                // Warns only licensed users. Without a license, LastDatabaseError already holds
                // the activation message instead.
                if (LicenseStatus.HasLicense && !IsDatabaseAvailable)
                {
                    var message =
                        "No se pudo conectar a la base de datos al iniciar.\n\n" +
                        "La aplicación seguirá abierta para que puedas corregir la configuración.\n" +
                        "Ve a Configuración General y actualiza los datos de conexión.\n\n" +
                        $"Detalle: {LastDatabaseError}";

                    Log("Advertencia de inicio sin base de datos: " + message);
                    MessageBox.Show(
                        message,
                        "Conexión a base de datos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log(ex, "Error al iniciar la aplicación");
                MessageBox.Show(
                    "Error al iniciar la aplicación.\n\n" +
                    "Se generó un log en:\n" + LogPath + "\n\n" +
                    "Detalle:\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Any startup failure closes the application after the user sees the log path.
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A failure while releasing the scale is logged so that base.OnExit still runs.
            try { Bascula.Dispose(); } catch (Exception ex) { Log(ex, "Error liberando báscula en OnExit()"); }
            base.OnExit(e);
        }

        private static string AppDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SistemaPesaje");

        /// <summary>
        /// The license state and the demo database both live beside the logs under the
        /// SistemaPesaje folder in local application data.
        /// </summary>
        private static string LicenseFilePath => Path.Combine(AppDataFolder, "license-state.json");
        private static string DemoDatabasePath => Path.Combine(AppDataFolder, "demo", "sistema_pesaje_demo.db");
    }
}
