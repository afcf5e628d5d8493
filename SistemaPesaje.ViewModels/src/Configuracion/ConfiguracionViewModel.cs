/*
 * Edits the station's settings: station identity, a list of named database connection profiles,
 * serial scale parameters, printer with copy counts, and capture prefixes, and then saves them.
 * The constructor copies an AppSettings into bindable properties and clones every database profile
 * into _databaseConnections, while ConexionesBaseDeDatos holds their names in the same order for
 * display. Only the selected profile is edited, through the flat Database* properties. Those
 * values are written back into the profile object by CapturarConexionActualEnMemoria, which runs
 * when the selection changes, when a profile is added and before a save. Guardar validates every
 * profile, builds a new AppSettings, writes it with AppSettingsLoader.SaveLocal and raises
 * SettingsSaved or GuardadoFallido.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Configuracion
{
    /// <summary>
    /// RelayCommand enablement is not re-evaluated by itself here: each time an input of a
    /// CanExecute predicate changes (port, printer, selection, scale connection), the matching
    /// RaiseCanExecuteChanged is called by hand.
    /// </summary>
    public sealed class ConfiguracionViewModel : ViewModelBase
    {
        private readonly IBasculaService _bascula;
        /// <summary>
        /// Working copies of the profiles, changed in place by CapturarConexionActualEnMemoria.
        /// They are found by name ignoring case, so ObtenerConexionPorNombre returns the first
        /// match. Duplicate names are only rejected at save time.
        /// </summary>
        private readonly List<DatabaseSettings> _databaseConnections = new();
        /// <summary>
        /// True while CargarConexionSeleccionada pushes a profile into the flat fields. While it is
        /// set, the selection setter and CapturarConexionActualEnMemoria skip the capture, so a
        /// half-loaded set of fields is never written back into a profile.
        /// </summary>
        private bool _isSwitchingConnection;
        private string _estacionCodigo = "";
        private string _estacionNombre = "";
        private string _estacionUbicacion = "";

        /// <summary>
        /// Name of the selected profile. On a rename, CapturarConexionActualEnMemoria writes this
        /// field directly instead of going through the setter.
        /// </summary>
        private string _conexionSeleccionada;
        /// <summary>
        /// Derived preview of the selected profile's connection string.
        /// ActualizarConnectionStringOculta rebuilds it, and CargarConexionSeleccionada and Guardar
        /// overwrite it.
        /// </summary>
        private string _connectionString = "";
        private string _nombreConexion = "";
        private string _databaseServer = "";
        private string _databaseName = "";
        private bool _useWindowsAuthentication = true;
        private string _databaseUserName = "";
        private string _databasePassword = "";
        private bool _trustServerCertificate = true;

        private string _prefijoLote = "";
        private string _prefijoCodigoProveedor = "";

        // =========================
        // Configuración báscula
        // =========================
        private string _puertoSeleccionado;
        private int _baudRate;
        private int _dataBits;
        private Parity _parity;
        private StopBits _stopBits;
        /// <summary>
        /// Stored in escaped form, as a backslash followed by r and a backslash followed by n (four
        /// characters), so it can be edited as text and saved as is. Conectar turns it into real CR
        /// and LF characters.
        /// </summary>
        private string _newLine = "\\r\\n";
        private string _estado = "Listo";
        private string _raw = "";
        private decimal _peso;

        // =========================
        // Configuración impresora
        // =========================
        private string _impresoraSeleccionada;
        /// <summary>
        /// Default copy counts, used until the constructor loads the settings. Every setter below
        /// raises values lower than 1 up to 1.
        /// </summary>
        private int _pesajeCopias = 2;
        private int _reimpresionPesajeCopias = 1;
        private int _rezagaCopias = 1;
        private int _reimpresionRezagaCopias = 1;
        private int _embarquesCopias = 2;
        private int _reimpresionEmbarquesCopias = 1;

        /// <summary>
        /// Raised only after SaveLocal returns, with the AppSettings object that was written.
        /// GuardadoFallido gets the same text that was put in Estado, on a validation failure or on
        /// an exception.
        /// </summary>
        public event Action<AppSettings> SettingsSaved;
        public event Action<string> GuardadoFallido;

        public ObservableCollection<string> Puertos { get; } = new();
        public ObservableCollection<string> Impresoras { get; } = new();
        public ObservableCollection<string> ConexionesBaseDeDatos { get; } = new();

        public RelayCommand RefrescarPuertosCommand { get; }
        public RelayCommand RefrescarImpresorasCommand { get; }
        public RelayCommand ConectarCommand { get; }
        public RelayCommand DesconectarCommand { get; }
        public RelayCommand GuardarCommand { get; }
        public RelayCommand ImprimirPruebaCommand { get; }
        public RelayCommand NuevaConexionCommand { get; }
        public RelayCommand EliminarConexionCommand { get; }

        public string EstacionCodigo
        {
            get => _estacionCodigo;
            set => SetProperty(ref _estacionCodigo, value);
        }

        public string EstacionNombre
        {
            get => _estacionNombre;
            set => SetProperty(ref _estacionNombre, value);
        }

        public string EstacionUbicacion
        {
            get => _estacionUbicacion;
            set => SetProperty(ref _estacionUbicacion, value);
        }

        public string ConnectionString
        {
            get => _connectionString;
            set => SetProperty(ref _connectionString, value);
        }

        public string NombreConexion
        {
            get => _nombreConexion;
            set => SetProperty(ref _nombreConexion, value);
        }

        public string ConexionSeleccionada
        {
            get => _conexionSeleccionada;
            set
            {
                // The outgoing profile must be captured before the field changes, because the
                // capture finds it through the old selected name. When the capture renames the
                // profile, it moves _conexionSeleccionada to the new name before SetProperty
                // compares it with value.
                if (!_isSwitchingConnection && !string.IsNullOrWhiteSpace(_conexionSeleccionada))
                    CapturarConexionActualEnMemoria();

                // Choosing the name that is already selected stops here, after the capture, so the
                // edited fields stay on screen and no reload happens.
                if (!SetProperty(ref _conexionSeleccionada, value))
                    return;

                // A null or blank value loads nothing, so the fields keep showing the previous
                // profile's data.
                CargarConexionSeleccionada(value);
                EliminarConexionCommand.RaiseCanExecuteChanged();
            }
        }

        public string DatabaseServer
        {
            get => _databaseServer;
            set
            {
                // Every change to a connection field rebuilds the ConnectionString preview. The
                // profile object is not touched until the next capture.
                if (SetProperty(ref _databaseServer, value))
                    ActualizarConnectionStringOculta();
            }
        }

        public string DatabaseName
        {
            get => _databaseName;
            set
            {
                if (SetProperty(ref _databaseName, value))
                    ActualizarConnectionStringOculta();
            }
        }

        public bool UseWindowsAuthentication
        {
            get => _useWindowsAuthentication;
            set
            {
                if (SetProperty(ref _useWindowsAuthentication, value))
                {
                    // UseSqlAuthentication is computed from this value and has no setter, so its
                    // change has to be announced here.
                    OnPropertyChanged(nameof(UseSqlAuthentication));
                    ActualizarConnectionStringOculta();
                }
            }
        }

        public bool UseSqlAuthentication => !UseWindowsAuthentication;

        public string DatabaseUserName
        {
            get => _databaseUserName;
            set
            {
                if (SetProperty(ref _databaseUserName, value))
                    ActualizarConnectionStringOculta();
            }
        }

        public string DatabasePassword
        {
            get => _databasePassword;
            set
            {
                if (SetProperty(ref _databasePassword, value))
                    ActualizarConnectionStringOculta();
            }
        }

        public bool TrustServerCertificate
        {
            get => _trustServerCertificate;
            set
            {
                if (SetProperty(ref _trustServerCertificate, value))
                    ActualizarConnectionStringOculta();
            }
        }

        public string PrefijoLote
        {
            get => _prefijoLote;
            set => SetProperty(ref _prefijoLote, value);
        }

        public string PrefijoCodigoProveedor
        {
            get => _prefijoCodigoProveedor;
            set => SetProperty(ref _prefijoCodigoProveedor, value);
        }

        public string PuertoSeleccionado
        {
            get => _puertoSeleccionado;
            set
            {
                // PuedeConectar reads the port, so the Conectar button state must be refreshed on
                // every change.
                if (SetProperty(ref _puertoSeleccionado, value))
                    ConectarCommand.RaiseCanExecuteChanged();
            }
        }

        public int BaudRate
        {
            get => _baudRate;
            set => SetProperty(ref _baudRate, value);
        }

        public int DataBits
        {
            get => _dataBits;
            set => SetProperty(ref _dataBits, value);
        }

        public Parity Parity
        {
            get => _parity;
            set => SetProperty(ref _parity, value);
        }

        public StopBits StopBits
        {
            get => _stopBits;
            set => SetProperty(ref _stopBits, value);
        }

        public string NewLine
        {
            get => _newLine;
            set => SetProperty(ref _newLine, value);
        }

        /// <summary>
        /// Every value of the serial enums, for binding to selection lists.
        /// </summary>
        public Array ParityOptions { get; } = Enum.GetValues(typeof(Parity));
        public Array StopBitsOptions { get; } = Enum.GetValues(typeof(StopBits));

        public string Estado
        {
            get => _estado;
            set => SetProperty(ref _estado, value);
        }

        public string Raw
        {
            get => _raw;
            set => SetProperty(ref _raw, value);
        }

        public decimal Peso
        {
            get => _peso;
            set => SetProperty(ref _peso, value);
        }

        public string ImpresoraSeleccionada
        {
            get => _impresoraSeleccionada;
            set
            {
                if (SetProperty(ref _impresoraSeleccionada, value))
                    ImprimirPruebaCommand.RaiseCanExecuteChanged();
            }
        }

        public int PesajeCopias
        {
            get => _pesajeCopias;
            // The value is clamped before it is compared, so setting 0 or -3 stores 1.
            set => SetProperty(ref _pesajeCopias, Math.Max(1, value));
        }

        public int ReimpresionPesajeCopias
        {
            get => _reimpresionPesajeCopias;
            set => SetProperty(ref _reimpresionPesajeCopias, Math.Max(1, value));
        }

        public int RezagaCopias
        {
            get => _rezagaCopias;
            set => SetProperty(ref _rezagaCopias, Math.Max(1, value));
        }

        public int ReimpresionRezagaCopias
        {
            get => _reimpresionRezagaCopias;
            set => SetProperty(ref _reimpresionRezagaCopias, Math.Max(1, value));
        }

        public int EmbarquesCopias
        {
            get => _embarquesCopias;
            set => SetProperty(ref _embarquesCopias, Math.Max(1, value));
        }

        public int ReimpresionEmbarquesCopias
        {
            get => _reimpresionEmbarquesCopias;
            set => SetProperty(ref _reimpresionEmbarquesCopias, Math.Max(1, value));
        }

        /// <summary>
        /// Path returned by AppSettingsLoader.SaveLocal on the last successful save. It stays empty
        /// until then.
        /// </summary>
        public string UltimaRutaGuardada { get; private set; } = "";

        public ConfiguracionViewModel(AppSettings settings, IBasculaService bascula)
        {
            // Only bascula is checked. settings is read directly below, so it must not be null,
            // but each of its sections may be.
            _bascula = bascula ?? throw new ArgumentNullException(nameof(bascula));

            // The commands are created before any property is assigned, because setters such as
            // PuertoSeleccionado, ImpresoraSeleccionada and ConexionSeleccionada call
            // RaiseCanExecuteChanged on them. If this order were changed, those setters would
            // throw a NullReferenceException.
            RefrescarPuertosCommand = new RelayCommand(RefrescarPuertos);
            RefrescarImpresorasCommand = new RelayCommand(RefrescarImpresoras);
            ConectarCommand = new RelayCommand(Conectar, PuedeConectar);
            DesconectarCommand = new RelayCommand(Desconectar, () => _bascula.IsConnected);
            GuardarCommand = new RelayCommand(Guardar);
            ImprimirPruebaCommand = new RelayCommand(ImprimirPrueba, () => !string.IsNullOrWhiteSpace(ImpresoraSeleccionada));
            NuevaConexionCommand = new RelayCommand(NuevaConexion);
            EliminarConexionCommand = new RelayCommand(EliminarConexion, () => !string.IsNullOrWhiteSpace(ConexionSeleccionada));

            EstacionCodigo = settings.Estacion?.Codigo ?? "";
            EstacionNombre = settings.Estacion?.Nombre ?? "";
            EstacionUbicacion = settings.Estacion?.Ubicacion ?? "";
            // Ends by setting ConexionSeleccionada, which fills the Database* fields from the
            // active profile. No capture runs here, because nothing was selected before.
            CargarConexiones(settings);

            PrefijoLote = settings.Captura?.PrefijoLote ?? "";
            PrefijoCodigoProveedor = settings.Captura?.PrefijoCodigoProveedor ?? "";

            PuertoSeleccionado = settings.Bascula?.Puerto ?? "";
            BaudRate = settings.Bascula?.Baudios ?? 9600;
            DataBits = settings.Bascula?.DataBits ?? 8;
            // The stored text is parsed back into the enum. "Even" gives Parity.Even, while
            // unknown text such as "xyz" makes TryParse fail and gives Parity.None. A missing
            // Bascula section parses "None".
            Parity = Enum.TryParse(settings.Bascula?.Parity ?? "None", out Parity p) ? p : Parity.None;
            StopBits = Enum.TryParse(settings.Bascula?.StopBits ?? "One", out StopBits sb) ? sb : StopBits.One;
            NewLine = settings.Bascula?.NewLine ?? "\\r\\n";

            ImpresoraSeleccionada = settings.Impresora?.Nombre ?? "";
            PesajeCopias = settings.Impresora?.PesajeCopias ?? 2;
            ReimpresionPesajeCopias = settings.Impresora?.ReimpresionPesajeCopias ?? 1;
            RezagaCopias = settings.Impresora?.RezagaCopias ?? 1;
            ReimpresionRezagaCopias = settings.Impresora?.ReimpresionRezagaCopias ?? 1;
            EmbarquesCopias = settings.Impresora?.EmbarquesCopias ?? 2;
            ReimpresionEmbarquesCopias = settings.Impresora?.ReimpresionEmbarquesCopias ?? 1;

            // The refresh can replace the loaded values before the user sees them. A saved port
            // that is not on this machine becomes the first port found, and a saved printer that
            // is not installed becomes the first installed printer.
            RefrescarPuertos();
            RefrescarImpresoras();

            // Replaces the port list message that RefrescarPuertos just wrote into Estado.
            Estado = _bascula.IsConnected ? "Báscula conectada." : "Listo.";
            ConectarCommand.RaiseCanExecuteChanged();
            DesconectarCommand.RaiseCanExecuteChanged();
            ImprimirPruebaCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Fills the working list from the normalized settings, using clones so that edits never
        /// change the objects held by the caller's settings. Both lists are cleared first so they
        /// stay in the same order. If no active name is stored, the first profile is selected. With
        /// no profiles at all, the selection becomes null or blank and no fields are loaded.
        /// </summary>
        private void CargarConexiones(AppSettings settings)
        {
            _databaseConnections.Clear();
            ConexionesBaseDeDatos.Clear();

            var normalized = AppSettingsLoader.Normalize(settings);
            foreach (var connection in normalized.DatabaseConnections)
            {
                var clone = ClonarConexion(connection);
                _databaseConnections.Add(clone);
                ConexionesBaseDeDatos.Add(clone.ConnectionName);
            }

            var activeConnectionName = normalized.ActiveDatabaseConnectionName;
            if (string.IsNullOrWhiteSpace(activeConnectionName) && ConexionesBaseDeDatos.Count > 0)
                activeConnectionName = ConexionesBaseDeDatos[0];

            ConexionSeleccionada = activeConnectionName;
        }

        /// <summary>
        /// Copies one profile into the flat fields under the _isSwitchingConnection guard. The
        /// finally block resets the flag even when a setter or the password helper throws, so later
        /// captures are not blocked.
        /// </summary>
        private void CargarConexionSeleccionada(string connectionName)
        {
            if (string.IsNullOrWhiteSpace(connectionName))
                return;

            var connection = ObtenerConexionPorNombre(connectionName);
            if (connection == null)
                return;

            _isSwitchingConnection = true;
            try
            {
                NombreConexion = connection.ConnectionName;
                DatabaseServer = connection.Server;
                DatabaseName = connection.DatabaseName;
                UseWindowsAuthentication = connection.UseWindowsAuthentication;
                DatabaseUserName = connection.UserName;
                // The flat field holds the plain password from DatabaseConnectionHelper. The
                // profile object keeps only EncryptedPassword.
                DatabasePassword = DatabaseConnectionHelper.GetPlainPassword(connection);
                TrustServerCertificate = connection.TrustServerCertificate;
                // Set last on purpose. Each setter above rebuilt the preview from a partly loaded
                // set of fields, and this line replaces it with the profile's stored string, or
                // with "" when that string is null.
                ConnectionString = connection.ConnectionString ?? "";
            }
            finally
            {
                _isSwitchingConnection = false;
            }
        }

        /// <summary>
        /// Edits to the current profile are captured first, then a blank profile with a unique name
        /// is added to both lists and selected. The selection setter captures the old profile again
        /// and then loads the blank one. Example: when "Nueva conexion" already exists, the new
        /// profile is named "Nueva conexion 2".
        /// </summary>
        private void NuevaConexion()
        {
            CapturarConexionActualEnMemoria();

            var connectionName = GenerarNombreConexionUnico("Nueva conexion");
            var connection = DatabaseConnectionHelper.CreateSettings(connectionName, "", "", true, "", "", true);

            _databaseConnections.Add(connection);
            ConexionesBaseDeDatos.Add(connection.ConnectionName);
            ConexionSeleccionada = connection.ConnectionName;
        }

        /// <summary>
        /// Removes the selected profile from both lists and selects a neighbour. The selection
        /// still names the removed profile at that point, so the setter's capture finds nothing and
        /// the unsaved edits to it are dropped.
        /// </summary>
        private void EliminarConexion()
        {
            if (string.IsNullOrWhiteSpace(ConexionSeleccionada))
                return;

            var connection = ObtenerConexionPorNombre(ConexionSeleccionada);
            if (connection == null)
                return;

            var removedIndex = _databaseConnections.IndexOf(connection);
            _databaseConnections.RemoveAt(removedIndex);
            ConexionesBaseDeDatos.Remove(connection.ConnectionName);

            // Once the last profile is removed, the fields are cleared and a blank profile is
            // created. The list is therefore never left empty after a delete.
            if (_databaseConnections.Count == 0)
            {
                NombreConexion = "";
                DatabaseServer = "";
                DatabaseName = "";
                UseWindowsAuthentication = true;
                DatabaseUserName = "";
                DatabasePassword = "";
                TrustServerCertificate = true;
                ConnectionString = "";
                NuevaConexion();
                return;
            }

            // Keeps the same position, or the last one when the end was removed. Example: removing
            // index 3 of 4 leaves 3 profiles, so min(3, 2) selects index 2. Removing index 1 of 4
            // selects the profile that moved into index 1.
            var nextIndex = Math.Max(0, Math.Min(removedIndex, _databaseConnections.Count - 1));
            ConexionSeleccionada = _databaseConnections[nextIndex].ConnectionName;
        }

        /// <summary>
        /// Writes the flat fields into the selected profile object, after trimming the text. With
        /// Windows authentication, the user and encrypted password are cleared. The stored
        /// connection string is rebuilt only when both server and database are filled in, and is ""
        /// otherwise.
        /// </summary>
        private void CapturarConexionActualEnMemoria()
        {
            if (_isSwitchingConnection || string.IsNullOrWhiteSpace(ConexionSeleccionada))
                return;

            var connection = ObtenerConexionPorNombre(ConexionSeleccionada);
            if (connection == null)
                return;

            var previousName = connection.ConnectionName;
            // A blank name keeps the old one, so a capture never leaves a profile without a name.
            // A name already used by another profile is accepted here and rejected at save.
            connection.ConnectionName = string.IsNullOrWhiteSpace(NombreConexion)
                ? connection.ConnectionName
                : NombreConexion.Trim();
            connection.Server = (DatabaseServer ?? string.Empty).Trim();
            connection.DatabaseName = (DatabaseName ?? string.Empty).Trim();
            connection.UseWindowsAuthentication = UseWindowsAuthentication;
            connection.UserName = UseWindowsAuthentication ? "" : (DatabaseUserName ?? string.Empty).Trim();
            // CreateSettings is called with Windows authentication turned off, only to get the
            // encrypted form of the plain DatabasePassword. The rest of that result is discarded.
            connection.EncryptedPassword = UseWindowsAuthentication
                ? ""
                : DatabaseConnectionHelper.CreateSettings(
                    connection.ConnectionName,
                    connection.Server,
                    connection.DatabaseName,
                    false,
                    connection.UserName,
                    DatabasePassword,
                    TrustServerCertificate).EncryptedPassword;
            connection.TrustServerCertificate = TrustServerCertificate;
            connection.ConnectionString = string.IsNullOrWhiteSpace(connection.Server) || string.IsNullOrWhiteSpace(connection.DatabaseName)
                ? ""
                : DatabaseConnectionHelper.CreateSettings(
                    connection.ConnectionName,
                    connection.Server,
                    connection.DatabaseName,
                    connection.UseWindowsAuthentication,
                    connection.UserName,
                    DatabasePassword,
                    connection.TrustServerCertificate).ConnectionString;

            // On a rename, the display list is updated at the same position so the order stays the
            // same. The selection then moves to the new name, after the list update, so that
            // ObtenerConexionPorNombre still finds this profile for later captures and the save.
            if (!string.Equals(previousName, connection.ConnectionName, StringComparison.OrdinalIgnoreCase))
            {
                var index = ConexionesBaseDeDatos
                    .Select((name, idx) => new { name, idx })
                    .FirstOrDefault(item => string.Equals(item.name, previousName, StringComparison.OrdinalIgnoreCase))
                    ?.idx ?? -1;
                if (index >= 0)
                    ConexionesBaseDeDatos[index] = connection.ConnectionName;
                // Written to the backing field with an explicit notification. Going through the
                // setter would start a nested capture and then reload the fields from the profile.
                _conexionSeleccionada = connection.ConnectionName;
                OnPropertyChanged(nameof(ConexionSeleccionada));
            }
        }

        /// <summary>
        /// Captures the current edits, then builds new DatabaseSettings objects for saving, so the
        /// saved list never shares objects with the working list. It stops at the first invalid
        /// profile and names it in the message. Example: with profiles "Planta" and " planta ", the
        /// second one trims to "planta", HashSet.Add fails because case is ignored, and the name is
        /// reported as repeated.
        /// </summary>
        private bool TryPrepararConexionesParaGuardar(out List<DatabaseSettings> preparedConnections, out DatabaseSettings activeConnection, out string validationMessage)
        {
            CapturarConexionActualEnMemoria();

            preparedConnections = new List<DatabaseSettings>();
            activeConnection = null;
            validationMessage = "";

            if (_databaseConnections.Count == 0)
            {
                validationMessage = "Debe capturar al menos una conexión.";
                return false;
            }

            var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var connection in _databaseConnections)
            {
                var normalizedName = (connection.ConnectionName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(normalizedName))
                {
                    validationMessage = "Cada conexión debe tener un nombre.";
                    return false;
                }

                if (!duplicates.Add(normalizedName))
                {
                    validationMessage = $"El nombre de conexión '{normalizedName}' está repetido.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(connection.Server) || string.IsNullOrWhiteSpace(connection.DatabaseName))
                {
                    validationMessage = $"La conexión '{normalizedName}' requiere servidor y base de datos.";
                    return false;
                }

                if (!connection.UseWindowsAuthentication && string.IsNullOrWhiteSpace(connection.UserName))
                {
                    validationMessage = $"La conexión '{normalizedName}' requiere usuario SQL.";
                    return false;
                }

                // The password is checked as it was stored by the capture, decrypted from
                // EncryptedPassword, and not as it appears in the field.
                var plainPassword = connection.UseWindowsAuthentication
                    ? ""
                    : DatabaseConnectionHelper.GetPlainPassword(connection);

                if (!connection.UseWindowsAuthentication && string.IsNullOrWhiteSpace(plainPassword))
                {
                    validationMessage = $"La conexión '{normalizedName}' requiere contraseña SQL.";
                    return false;
                }

                // Rebuilds the profile from its parts under the trimmed name, so the saved
                // connection string and encrypted password come from the same values that passed
                // the checks above.
                var prepared = DatabaseConnectionHelper.CreateSettings(
                    normalizedName,
                    connection.Server,
                    connection.DatabaseName,
                    connection.UseWindowsAuthentication,
                    connection.UserName,
                    plainPassword,
                    connection.TrustServerCertificate);

                preparedConnections.Add(prepared);

                // The comparison is with the selected name, which the capture above has moved to a
                // new name. If nothing matches, the first profile becomes the active one.
                if (string.Equals(normalizedName, ConexionSeleccionada, StringComparison.OrdinalIgnoreCase))
                    activeConnection = prepared;
            }

            activeConnection ??= preparedConnections.FirstOrDefault();
            if (activeConnection == null)
            {
                validationMessage = "No fue posible determinar la conexión activa.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs after the working list has been replaced with clones. It looks for the saved
        /// profile first by the trimmed name field and then by the selected name, puts its name
        /// into the display list at the selected position, and selects it. Selecting it through the
        /// setter captures into the new clone first. When the name is unchanged, SetProperty
        /// returns false and no reload happens.
        /// </summary>
        private void RenombrarConexionSeleccionadaSiHaceFalta(List<DatabaseSettings> preparedConnections)
        {
            if (string.IsNullOrWhiteSpace(ConexionSeleccionada))
                return;

            var active = preparedConnections.FirstOrDefault(connection =>
                string.Equals(connection.ConnectionName, NombreConexion?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? preparedConnections.FirstOrDefault(connection =>
                    string.Equals(connection.ConnectionName, ConexionSeleccionada, StringComparison.OrdinalIgnoreCase));

            if (active == null)
                return;

            var index = ConexionesBaseDeDatos
                .Select((name, idx) => new { name, idx })
                .FirstOrDefault(item => string.Equals(item.name, ConexionSeleccionada, StringComparison.OrdinalIgnoreCase))
                ?.idx ?? -1;

            if (index >= 0)
                ConexionesBaseDeDatos[index] = active.ConnectionName;

            ConexionSeleccionada = active.ConnectionName;
        }

        /// <summary>
        /// First profile whose name matches ignoring case, or null when none does.
        /// </summary>
        private DatabaseSettings ObtenerConexionPorNombre(string connectionName)
        {
            return _databaseConnections.FirstOrDefault(connection =>
                string.Equals(connection.ConnectionName, connectionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Blank input falls back to "Conexion". Numbering starts at 2 and skips names that are
        /// taken. Example: with "Conexion" and "Conexion 2" present, the result is "Conexion 3".
        /// </summary>
        private string GenerarNombreConexionUnico(string baseName)
        {
            baseName = (baseName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "Conexion";

            var existing = new HashSet<string>(_databaseConnections.Select(connection => connection.ConnectionName), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName))
                return baseName;

            var index = 2;
            while (existing.Contains($"{baseName} {index}"))
                index++;

            return $"{baseName} {index}";
        }

        /// <summary>
        /// A copy of every field. They are all strings and bools, so the copy shares no mutable
        /// state with the source.
        /// </summary>
        private static DatabaseSettings ClonarConexion(DatabaseSettings source)
        {
            return new DatabaseSettings
            {
                ConnectionName = source.ConnectionName,
                ConnectionString = source.ConnectionString,
                Server = source.Server,
                DatabaseName = source.DatabaseName,
                UseWindowsAuthentication = source.UseWindowsAuthentication,
                UserName = source.UserName,
                EncryptedPassword = source.EncryptedPassword,
                TrustServerCertificate = source.TrustServerCertificate
            };
        }

        /// <summary>
        /// Builds the preview from the flat fields, including the plain password and the name as
        /// typed. The preview is "" until both server and database have text.
        /// </summary>
        private void ActualizarConnectionStringOculta()
        {
            if (string.IsNullOrWhiteSpace(DatabaseServer) || string.IsNullOrWhiteSpace(DatabaseName))
            {
                ConnectionString = "";
                return;
            }

            var settings = DatabaseConnectionHelper.CreateSettings(
                NombreConexion,
                DatabaseServer,
                DatabaseName,
                UseWindowsAuthentication,
                DatabaseUserName,
                DatabasePassword,
                TrustServerCertificate);

            ConnectionString = settings.ConnectionString;
        }

        // =========================
        // Refresh
        // =========================
        private void RefrescarPuertos()
        {
            Puertos.Clear();

            foreach (var p in SerialPort.GetPortNames().OrderBy(x => x))
                Puertos.Add(p);

            if (Puertos.Count == 0)
            {
                Estado = "No se detectaron puertos COM en este equipo.";
                PuertoSeleccionado = null;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(PuertoSeleccionado) || !Puertos.Contains(PuertoSeleccionado))
                    PuertoSeleccionado = Puertos[0];

                Estado = "Puertos detectados: " + string.Join(", ", Puertos);
            }

            ConectarCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Reloads the installed printers. A saved printer that is gone is cleared, and then the
        /// first printer is chosen when any exist. With no printers installed the selection stays
        /// empty, which disables ImprimirPrueba.
        /// </summary>
        private void RefrescarImpresoras()
        {
            Impresoras.Clear();

            foreach (string impresora in PrinterSettings.InstalledPrinters)
                Impresoras.Add(impresora);

            if (!string.IsNullOrWhiteSpace(ImpresoraSeleccionada) && !Impresoras.Contains(ImpresoraSeleccionada))
                ImpresoraSeleccionada = null;

            if (string.IsNullOrWhiteSpace(ImpresoraSeleccionada) && Impresoras.Count > 0)
                ImpresoraSeleccionada = Impresoras[0];

            ImprimirPruebaCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Connecting is allowed only while the scale is disconnected and a port is chosen.
        /// DesconectarCommand uses the reverse test on IsConnected.
        /// </summary>
        private bool PuedeConectar()
        {
            return !_bascula.IsConnected && !string.IsNullOrWhiteSpace(PuertoSeleccionado);
        }

        private void Conectar()
        {
            try
            {
                // Only the escaped \r and \n sequences are turned into control characters.
                // Example: the stored text backslash-r-backslash-n becomes CR LF, and any other
                // text is passed through as is.
                var nl = (NewLine ?? "\\r\\n")
                    .Replace("\\r", "\r")
                    .Replace("\\n", "\n");

                _bascula.Connect(PuertoSeleccionado, BaudRate, Parity, DataBits, StopBits, nl);

                // Set only when Connect returned without throwing. Both commands are refreshed
                // because their predicates read IsConnected.
                Estado = "Intentando conectar báscula...";
                ConectarCommand.RaiseCanExecuteChanged();
                DesconectarCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                Estado = "Error al conectar báscula: " + ex.Message;
            }
        }

        /// <summary>
        /// An exception from Disconnect skips the command refresh and is reported in Estado.
        /// </summary>
        private void Desconectar()
        {
            try
            {
                _bascula.Disconnect();

                Estado = "Báscula desconectada.";
                ConectarCommand.RaiseCanExecuteChanged();
                DesconectarCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                Estado = "Error al desconectar báscula: " + ex.Message;
            }
        }

        /// <summary>
        /// Order matters: validate, replace the working list with clones of the prepared profiles,
        /// fix the selection, build the settings, write them, then notify. If SaveLocal throws, the
        /// working list and selection have already been replaced, and only Estado and
        /// GuardadoFallido report the error.
        /// </summary>
        private void Guardar()
        {
            try
            {
                if (!TryPrepararConexionesParaGuardar(out var preparedConnections, out var activeConnection, out var validationMessage))
                {
                    Estado = validationMessage;
                    GuardadoFallido?.Invoke(Estado);
                    return;
                }

                _databaseConnections.Clear();
                _databaseConnections.AddRange(preparedConnections.Select(ClonarConexion));
                RenombrarConexionSeleccionadaSiHaceFalta(preparedConnections);

                // The scale type is always written as "Serial". The copy counts are clamped to at
                // least 1 once more when they are written.
                var settings = new AppSettings
                {
                    Database = activeConnection,
                    DatabaseConnections = preparedConnections,
                    ActiveDatabaseConnectionName = activeConnection.ConnectionName,
                    Estacion = new EstacionSettings
                    {
                        Codigo = EstacionCodigo ?? "",
                        Nombre = EstacionNombre ?? "",
                        Ubicacion = EstacionUbicacion ?? ""
                    },
                    Bascula = new BasculaSettings
                    {
                        Tipo = "Serial",
                        Puerto = PuertoSeleccionado ?? "",
                        Baudios = BaudRate,
                        DataBits = DataBits,
                        Parity = Parity.ToString(),
                        StopBits = StopBits.ToString(),
                        NewLine = NewLine ?? "\\r\\n"
                    },
                    Impresora = new ImpresoraSettings
                    {
                        Nombre = ImpresoraSeleccionada ?? "",
                        PesajeCopias = Math.Max(1, PesajeCopias),
                        ReimpresionPesajeCopias = Math.Max(1, ReimpresionPesajeCopias),
                        RezagaCopias = Math.Max(1, RezagaCopias),
                        ReimpresionRezagaCopias = Math.Max(1, ReimpresionRezagaCopias),
                        EmbarquesCopias = Math.Max(1, EmbarquesCopias),
                        ReimpresionEmbarquesCopias = Math.Max(1, ReimpresionEmbarquesCopias)
                    },
                    Captura = new CapturaSettings
                    {
                        PrefijoLote = (PrefijoLote ?? "").Trim(),
                        PrefijoCodigoProveedor = (PrefijoCodigoProveedor ?? "").Trim()
                    }
                };

                // The preview now shows the active profile's rebuilt string, the same one that
                // goes into settings.
                ConnectionString = activeConnection.ConnectionString;

                UltimaRutaGuardada = AppSettingsLoader.SaveLocal(settings);

                Estado = "Configuración guardada correctamente en: " + UltimaRutaGuardada;
                SettingsSaved?.Invoke(settings);
                ImprimirPruebaCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                Estado = "Error al guardar configuración: " + ex.Message;
                GuardadoFallido?.Invoke(Estado);
            }
        }

        /// <summary>
        /// Prints one page to the chosen printer. StandardPrintController shows no progress dialog.
        /// HasMorePages is never set, so printing stops after the first page. Each line moves down
        /// by the body font height plus 3 units, and the title is followed by 8 more.
        /// </summary>
        private void ImprimirPrueba()
        {
            if (string.IsNullOrWhiteSpace(ImpresoraSeleccionada))
                return;

            var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = ImpresoraSeleccionada;
            doc.PrintController = new StandardPrintController();
            doc.PrintPage += (s, e) =>
            {
                // The fonts are created and disposed inside each PrintPage call, so they never
                // outlive the page being drawn.
                using var fontTitulo = new System.Drawing.Font("Consolas", 11, System.Drawing.FontStyle.Bold);
                using var fontCuerpo = new System.Drawing.Font("Consolas", 10);

                float x = 10;
                float y = 10;
                float altoLinea = fontCuerpo.GetHeight(e.Graphics) + 3;

                e.Graphics.DrawString("PRUEBA DE IMPRESIÓN", fontTitulo, System.Drawing.Brushes.Black, x, y);
                y += altoLinea + 8;

                e.Graphics.DrawString("Sistema: SistemaPesaje", fontCuerpo, System.Drawing.Brushes.Black, x, y);
                y += altoLinea;

                e.Graphics.DrawString($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}", fontCuerpo, System.Drawing.Brushes.Black, x, y);
                y += altoLinea;

                e.Graphics.DrawString("Impresora: " + ImpresoraSeleccionada, fontCuerpo, System.Drawing.Brushes.Black, x, y);
                y += altoLinea;

                e.Graphics.DrawString("Estado: impresión de prueba enviada correctamente.", fontCuerpo, System.Drawing.Brushes.Black, x, y);
            };

            // This prints synchronously on the calling thread. An exception from the spooler, for
            // an offline or invalid printer, goes to Estado as the other commands' errors do.
            try
            {
                doc.Print();
                Estado = "Enviado a impresión.";
            }
            catch (Exception ex)
            {
                Estado = "Error al imprimir prueba: " + ex.Message;
            }
        }
    }
}
