/*
 * A view model for a screen that records box movements: boxes going out to a supplier, or boxes
 * recovered from a client coming back in. The constructor fills the option lists and starts
 * RecargarCatalogosAsync without waiting for it. That method loads suppliers, active clients and
 * active boxes, restores earlier selections, filters the boxes by category, fetches a folio and
 * loads the summary and movement history. Changing the supplier or box reloads that summary, and a
 * version counter lets only the newest load write its results. RegistrarEntregaAsync branches on
 * the movement type, raises its events and then resets the form through NuevoAsync; every failure
 * is reported through Notificar instead of being thrown.
 */
using System.Collections.ObjectModel;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Cajas;

public sealed class EntregaCajasViewModel : ViewModelBase
{
    private readonly ICajaRepository _cajaRepo;
    private readonly IProveedorRepository _proveedorRepo;
    private readonly IClienteRepository _clienteRepo;
    /// <summary>
    /// The station id is passed to both registration calls in RegistrarEntregaAsync.
    /// </summary>
    private readonly int _estacionId;
    /// <summary>
    /// This is an external gate checked first by PuedeRegistrarEntrega; when the constructor gets
    /// null, it always allows capture.
    /// </summary>
    private readonly Func<bool> _puedeCapturar;
    /// <summary>
    /// A placeholder entry is put first in Proveedores on every reload. Its blank code makes
    /// PuedeRegistrarEntrega reject an outgoing delivery, and CargarResumenYMovimientosAsync swaps
    /// it for a sentinel filter.
    /// </summary>
    private readonly Proveedor _sinProveedor = new()
    {
        CodigoProveedor = "",
        NombreCompleto = "Sin proveedor asociado"
    };

    /// <summary>
    /// The counter goes up at the start of each summary load, and a load that finds it changed
    /// after its queries drops its results. Example: two selections change quickly, giving versions
    /// 1 and 2; load 1 finishes late, sees 2 ≠ 1 and returns.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Holds the full sorted list of active boxes, replaced on each reload; Cajas is the
    /// per-category view built from it by AplicarFiltroCajas.
    /// </summary>
    private List<CajaCatalogo> _todasLasCajas = new();

    public ObservableCollection<Proveedor> Proveedores { get; } = new();
    public ObservableCollection<ClienteCatalogo> Clientes { get; } = new();
    public ObservableCollection<CajaCatalogo> Cajas { get; } = new();
    public ObservableCollection<CajaMovimiento> Movimientos { get; } = new();
    public ObservableCollection<TipoMovimientoOption> TiposMovimiento { get; } = new();
    public ObservableCollection<CategoriaCajaOption> CategoriasCaja { get; } = new();

    public RelayCommand NuevoCommand { get; }
    public RelayCommand RegistrarEntregaCommand { get; }
    public RelayCommand RefrescarCommand { get; }
    public RelayCommand ReimprimirCommand { get; }

    /// <summary>
    /// Carries both success and error messages to the view.
    /// </summary>
    public event Action<string>? Notificar;
    public event Action? MovimientoRegistrado;
    /// <summary>
    /// Raised for new registrations and for reprints, with a ticket to print.
    /// </summary>
    public event Action<CajaEntregaTicketDto>? TicketGenerado;

    private Proveedor? _proveedorSeleccionado;
    public Proveedor? ProveedorSeleccionado
    {
        get => _proveedorSeleccionado;
        set
        {
            // SetProperty returns false when the value is unchanged, so the command refresh and
            // the reload are skipped. The reload is not awaited; it catches its own errors.
            if (!SetProperty(ref _proveedorSeleccionado, value)) return;
            RegistrarEntregaCommand.RaiseCanExecuteChanged();
            _ = CargarResumenYMovimientosAsync();
        }
    }

    private ClienteCatalogo? _clienteSeleccionado;
    public ClienteCatalogo? ClienteSeleccionado
    {
        get => _clienteSeleccionado;
        set
        {
            if (!SetProperty(ref _clienteSeleccionado, value)) return;
            RegistrarEntregaCommand.RaiseCanExecuteChanged();
        }
    }

    private TipoMovimientoOption? _tipoMovimientoSeleccionado;
    public TipoMovimientoOption? TipoMovimientoSeleccionado
    {
        get => _tipoMovimientoSeleccionado;
        set
        {
            if (!SetProperty(ref _tipoMovimientoSeleccionado, value)) return;
            // Each of these read-only properties is derived from the movement type, so each must
            // be announced here or bound controls would show stale values.
            OnPropertyChanged(nameof(EsSalidaProveedor));
            OnPropertyChanged(nameof(EsEntradaRetornoCliente));
            OnPropertyChanged(nameof(ClienteVisible));
            OnPropertyChanged(nameof(ProveedorEsRequerido));
            OnPropertyChanged(nameof(TituloFormulario));
            OnPropertyChanged(nameof(BotonRegistrarTexto));
            RegistrarEntregaCommand.RaiseCanExecuteChanged();
        }
    }

    private CajaCatalogo? _cajaSeleccionada;
    public CajaCatalogo? CajaSeleccionada
    {
        get => _cajaSeleccionada;
        set
        {
            if (!SetProperty(ref _cajaSeleccionada, value)) return;
            RegistrarEntregaCommand.RaiseCanExecuteChanged();
            _ = CargarResumenYMovimientosAsync();
        }
    }

    private CategoriaCajaOption? _categoriaCajaSeleccionada;
    public CategoriaCajaOption? CategoriaCajaSeleccionada
    {
        get => _categoriaCajaSeleccionada;
        set
        {
            if (!SetProperty(ref _categoriaCajaSeleccionada, value)) return;
            // Filters again, keeping the current box if it belongs to the new category; otherwise
            // the first box of that category is chosen.
            AplicarFiltroCajas(CajaSeleccionada?.CajaId);
            RegistrarEntregaCommand.RaiseCanExecuteChanged();
        }
    }

    private int _cantidad = 1;
    public int Cantidad
    {
        get => _cantidad;
        set
        {
            // Negative input is clamped, for example -3 becomes 0. Zero still disables
            // registering, because PuedeRegistrarEntrega requires a quantity above 0.
            var nuevo = Math.Max(0, value);
            if (SetProperty(ref _cantidad, nuevo))
                RegistrarEntregaCommand.RaiseCanExecuteChanged();
        }
    }

    private string _observaciones = "";
    public string Observaciones
    {
        get => _observaciones;
        set => SetProperty(ref _observaciones, value);
    }

    private bool _folioAutomatico = true;
    public bool FolioAutomatico
    {
        get => _folioAutomatico;
        set
        {
            if (!SetProperty(ref _folioAutomatico, value)) return;
            OnPropertyChanged(nameof(FolioManual));
            OnPropertyChanged(nameof(FolioSoloLectura));
            // Switching to automatic asks the repository for a fresh folio. Switching to manual
            // clears the folio, which disables registering until the user types one.
            if (value)
                _ = CargarSiguienteFolioAsync();
            else
                FolioEntrega = "";
        }
    }

    public bool FolioManual
    {
        get => !FolioAutomatico;
        // This is the inverse of FolioAutomatico for binding. Setting it goes through that setter,
        // which raises the notifications for both properties.
        set => FolioAutomatico = !value;
    }

    public bool FolioSoloLectura => FolioAutomatico;

    private string _folioEntrega = "";
    public string FolioEntrega
    {
        get => _folioEntrega;
        set
        {
            if (SetProperty(ref _folioEntrega, value))
                RegistrarEntregaCommand.RaiseCanExecuteChanged();
        }
    }

    private string _reimprimirFolio = "";
    public string ReimprimirFolio
    {
        get => _reimprimirFolio;
        set
        {
            if (SetProperty(ref _reimprimirFolio, value))
                ReimprimirCommand.RaiseCanExecuteChanged();
        }
    }

    private int _stockDisponible;
    public int StockDisponible
    {
        get => _stockDisponible;
        private set => SetProperty(ref _stockDisponible, value);
    }

    private int _entradasReciba;
    public int EntradasReciba
    {
        get => _entradasReciba;
        private set => SetProperty(ref _entradasReciba, value);
    }

    private int _salidasEntrega;
    public int SalidasEntrega
    {
        get => _salidasEntrega;
        private set => SetProperty(ref _salidasEntrega, value);
    }

    private int _pendienteProveedor;
    public int PendienteProveedor
    {
        get => _pendienteProveedor;
        private set => SetProperty(ref _pendienteProveedor, value);
    }

    private string _resumenCaja = "Sin filtro";
    public string ResumenCaja
    {
        get => _resumenCaja;
        private set => SetProperty(ref _resumenCaja, value);
    }

    /// <summary>
    /// The keys are compared, ignoring case, with the ones added in the constructor. With no type
    /// selected, both flags are false, so the title falls back to "Salida de Caja".
    /// </summary>
    public bool EsSalidaProveedor => string.Equals(TipoMovimientoSeleccionado?.Clave, "SalidaEntrega", StringComparison.OrdinalIgnoreCase);
    public bool EsEntradaRetornoCliente => string.Equals(TipoMovimientoSeleccionado?.Clave, "EntradaRetornoCliente", StringComparison.OrdinalIgnoreCase);
    public bool ClienteVisible => EsEntradaRetornoCliente;
    public bool ProveedorEsRequerido => EsSalidaProveedor;
    public string TituloFormulario => EsEntradaRetornoCliente ? "Entrada de Caja Recuperada" : "Salida de Caja";
    public string BotonRegistrarTexto => EsEntradaRetornoCliente ? "Registrar entrada" : "Registrar entrega";

    public EntregaCajasViewModel(
        ICajaRepository cajaRepo,
        IProveedorRepository proveedorRepo,
        IClienteRepository clienteRepo,
        int estacionId,
        Func<bool>? puedeCapturar = null)
    {
        _cajaRepo = cajaRepo;
        _proveedorRepo = proveedorRepo;
        _clienteRepo = clienteRepo;
        _estacionId = estacionId;
        _puedeCapturar = puedeCapturar ?? (() => true);

        TiposMovimiento.Add(new TipoMovimientoOption("SalidaEntrega", "Salida a proveedor"));
        TiposMovimiento.Add(new TipoMovimientoOption("EntradaRetornoCliente", "Entrada recuperada de cliente"));
        // These keys match the only two values NormalizarCategoria can return, so the filter in
        // AplicarFiltroCajas can find boxes for either option.
        CategoriasCaja.Add(new CategoriaCajaOption("Propia", "Obvato"));
        CategoriasCaja.Add(new CategoriaCajaOption("Proveedor", "Proveedor"));

        NuevoCommand = new RelayCommand(async () => await NuevoAsync());
        // The property setters that feed PuedeRegistrarEntrega call RaiseCanExecuteChanged on this
        // command when they change.
        RegistrarEntregaCommand = new RelayCommand(async () => await RegistrarEntregaAsync(), PuedeRegistrarEntrega);
        RefrescarCommand = new RelayCommand(async () => await RecargarCatalogosAsync());
        // Reprinting is enabled only for a non-blank folio; the ReimprimirFolio setter refreshes
        // this check.
        ReimprimirCommand = new RelayCommand(async () => await ReimprimirAsync(), () => !string.IsNullOrWhiteSpace(ReimprimirFolio));

        // The initial load is not awaited, so the constructor returns before the catalogs are
        // filled.
        _ = RecargarCatalogosAsync();
    }

    /// <summary>
    /// Rebuilds Cajas from the cached list for the selected category, sorted by name and then by
    /// size. It picks the preferred id, or else the first box, or null if the category is empty. It
    /// assigns only on a reference change, because each assignment triggers a reload.
    /// </summary>
    private void AplicarFiltroCajas(int? cajaIdPreferida = null)
    {
        var categoria = NormalizarCategoria(CategoriaCajaSeleccionada?.Clave);
        var cajasFiltradas = _todasLasCajas
            .Where(x => string.Equals(NormalizarCategoria(x.CategoriaCaja), categoria, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Nombre)
            .ThenBy(x => x.TamanoKg)
            .ToList();

        Cajas.Clear();
        foreach (var caja in cajasFiltradas)
            Cajas.Add(caja);

        var seleccion = Cajas.FirstOrDefault(x => x.CajaId == cajaIdPreferida) ?? Cajas.FirstOrDefault();
        if (!ReferenceEquals(CajaSeleccionada, seleccion))
            CajaSeleccionada = seleccion;
    }

    /// <summary>
    /// Any value other than "Proveedor", after trimming and ignoring case, counts as "Propia",
    /// including null. Example: " proveedor " gives "Proveedor", and "Otra" gives "Propia".
    /// </summary>
    private static string NormalizarCategoria(string? categoria) =>
        string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase) ? "Proveedor" : "Propia";

    public async Task RecargarCatalogosAsync()
    {
        try
        {
            // Selections are captured before the collections are cleared, so they can be restored
            // once the new data arrives.
            var proveedorActual = ProveedorSeleccionado?.CodigoProveedor;
            var cajaActual = CajaSeleccionada?.CajaId;
            var clienteActual = ClienteSeleccionado?.ClienteId ?? 0;
            // With no category chosen yet, the category is taken from the selected box, or from
            // null, which gives "Propia".
            var categoriaActual = CategoriaCajaSeleccionada?.Clave ?? NormalizarCategoria(CajaSeleccionada?.CategoriaCaja);

            var proveedores = (await _proveedorRepo.ObtenerTodosAsync())
                .OrderBy(x => x.NombreCompleto)
                .ToList();

            Proveedores.Clear();
            Proveedores.Add(_sinProveedor);
            foreach (var proveedor in proveedores)
                Proveedores.Add(proveedor);

            var clientes = (await _clienteRepo.ObtenerActivosAsync())
                .OrderBy(x => x.NombreCliente)
                .ThenBy(x => x.ClaveCliente)
                .ToList();

            Clientes.Clear();
            foreach (var cliente in clientes)
                Clientes.Add(cliente);

            var cajas = await _cajaRepo.ObtenerActivasAsync();
            _todasLasCajas = cajas
                .OrderBy(x => x.Nombre)
                .ThenBy(x => x.TamanoKg)
                .ToList();

            // The fallback order is the previous code, then the first supplier with a non-blank
            // code, then the placeholder. On the first load nothing is selected yet, so the first
            // real supplier by name wins. Each assignment here may start a summary load; the final
            // await below runs last and wins through the version counter.
            ProveedorSeleccionado =
                Proveedores.FirstOrDefault(x => string.Equals(x.CodigoProveedor, proveedorActual, StringComparison.OrdinalIgnoreCase))
                ?? Proveedores.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.CodigoProveedor))
                ?? Proveedores.FirstOrDefault();

            // A client id of 0 means nothing was selected before, so this falls back to the first
            // client in name order.
            ClienteSeleccionado =
                Clientes.FirstOrDefault(x => x.ClienteId == clienteActual)
                ?? Clientes.FirstOrDefault();

            CategoriaCajaSeleccionada =
                CategoriasCaja.FirstOrDefault(x => string.Equals(x.Clave, categoriaActual, StringComparison.OrdinalIgnoreCase))
                ?? CategoriasCaja.FirstOrDefault();

            // The category setter filters only when the category changes. This call makes the new
            // box list take effect and restores the box id captured before the reload.
            AplicarFiltroCajas(cajaActual);

            // Sets a type only if none exists, so the user's choice survives a refresh.
            TipoMovimientoSeleccionado ??= TiposMovimiento.FirstOrDefault();
            // Fetches a folio only when the field is blank, so an existing automatic or typed
            // folio is kept.
            if (string.IsNullOrWhiteSpace(FolioEntrega) && FolioAutomatico)
                await CargarSiguienteFolioAsync();

            await CargarResumenYMovimientosAsync();
        }
        catch (Exception ex)
        {
            // A failure partway through leaves the collections as they were when it stopped.
            Notificar?.Invoke("No fue posible cargar los catalogos de cajas: " + ex.Message);
        }
    }

    /// <summary>
    /// Resets the quantity, notes and folio but keeps the supplier, client, box and category
    /// selections. It runs from NuevoCommand and after each successful registration.
    /// </summary>
    private async Task NuevoAsync()
    {
        Cantidad = 1;
        Observaciones = "";
        TipoMovimientoSeleccionado ??= TiposMovimiento.FirstOrDefault();
        if (FolioAutomatico)
            await CargarSiguienteFolioAsync();
        else
            FolioEntrega = "";

        await CargarResumenYMovimientosAsync();
    }

    /// <summary>
    /// The supplier is required only for outgoing deliveries, and the client only for client
    /// returns. Example: an outgoing delivery with the placeholder supplier returns false.
    /// </summary>
    private bool PuedeRegistrarEntrega()
    {
        if (!_puedeCapturar()
            || CajaSeleccionada is null
            || Cantidad <= 0
            || string.IsNullOrWhiteSpace(FolioEntrega)
            || TipoMovimientoSeleccionado is null)
        {
            return false;
        }

        if (ProveedorEsRequerido && (ProveedorSeleccionado is null || string.IsNullOrWhiteSpace(ProveedorSeleccionado.CodigoProveedor)))
            return false;

        if (EsEntradaRetornoCliente && ClienteSeleccionado is null)
            return false;

        return true;
    }

    private async Task CargarSiguienteFolioAsync()
    {
        try
        {
            // The result replaces the folio; on failure, the current folio stays unchanged.
            FolioEntrega = await _cajaRepo.ObtenerSiguienteFolioEntregaAsync("CE");
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("No fue posible generar el folio de caja: " + ex.Message);
        }
    }

    private async Task RegistrarEntregaAsync()
    {
        // The key conditions are checked again here, and the method returns silently if they fail.
        if (CajaSeleccionada is null || TipoMovimientoSeleccionado is null)
            return;

        try
        {
            // The trimmed folio is used both to register and to look up the ticket afterwards.
            var folio = FolioEntrega.Trim();

            if (EsEntradaRetornoCliente)
            {
                if (ClienteSeleccionado is null)
                    return;

                // For a return, the supplier code is optional and is passed as whatever is
                // selected, including the placeholder's blank code.
                await _cajaRepo.RegistrarRetornoClienteAsync(
                    folio,
                    ProveedorSeleccionado?.CodigoProveedor,
                    ClienteSeleccionado.ClaveCliente,
                    ClienteSeleccionado.NombreCliente,
                    CajaSeleccionada.CajaId,
                    Cantidad,
                    _estacionId,
                    Observaciones);

                // The return ticket is read back by folio; if none is found, no ticket is raised,
                // but success is still reported.
                var ticketRetorno = await _cajaRepo.ObtenerTicketEntregaAsync(folio);
                if (ticketRetorno is not null)
                    TicketGenerado?.Invoke(ticketRetorno);

                Notificar?.Invoke("Entrada de cajas recuperadas registrada correctamente.");
            }
            else
            {
                if (ProveedorSeleccionado is null || string.IsNullOrWhiteSpace(ProveedorSeleccionado.CodigoProveedor))
                    return;

                // The supplier code, quantity, box and notes sent to the repository are kept in
                // locals, so the ticket reuses those same values.
                var proveedor = ProveedorSeleccionado.CodigoProveedor;
                var cantidadEntregada = Cantidad;
                var caja = CajaSeleccionada;
                var observaciones = Observaciones;

                await _cajaRepo.RegistrarEntregaAsync(
                    folio,
                    proveedor,
                    caja.CajaId,
                    cantidadEntregada,
                    _estacionId,
                    observaciones);

                // Stock is queried again after registering so the ticket shows the updated amount
                // still held by the supplier, clamped at zero.
                var resumenPostEntrega = await _cajaRepo.ObtenerResumenStockAsync(proveedor, caja.CajaId);
                TicketGenerado?.Invoke(new CajaEntregaTicketDto
                {
                    Folio = folio,
                    CodigoProveedor = proveedor,
                    ProveedorNombre = ProveedorSeleccionado.NombreCompleto,
                    CajaNombre = caja.DescripcionSinCategoria,
                    CategoriaCaja = caja.CategoriaCajaMostrar,
                    CajasEntregadas = cantidadEntregada,
                    InventarioConProveedor = Math.Max(0, resumenPostEntrega.PendienteConProveedor),
                    Observaciones = observaciones
                });

                Notificar?.Invoke("Entrega de caja registrada correctamente.");
            }

            // Runs only after either branch succeeds; an exception skips the event and the reset
            // and shows the raw message.
            MovimientoRegistrado?.Invoke();
            await NuevoAsync();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke(ex.Message);
        }
    }

    private async Task ReimprimirAsync()
    {
        try
        {
            var ticket = await _cajaRepo.ObtenerTicketEntregaAsync(ReimprimirFolio);
            if (ticket is null)
            {
                Notificar?.Invoke("No se encontro ticket de caja con folio " + ReimprimirFolio + ".");
                return;
            }

            TicketGenerado?.Invoke(ticket);
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("No fue posible reimprimir el ticket de caja: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the stock totals and the latest 250 movements for the current supplier and box. The
    /// two queries run at the same time, and results are applied only if no newer load has started.
    /// </summary>
    private async Task CargarResumenYMovimientosAsync()
    {
        try
        {
            var loadVersion = Interlocked.Increment(ref _loadVersion);
            var proveedor = ProveedorSeleccionado?.CodigoProveedor;
            var cajaId = CajaSeleccionada?.CajaId;

            // The list is cleared at once so old rows do not stay visible while the queries run.
            Movimientos.Clear();

            // The summary gets the supplier code as it is, while the movement query gets a
            // sentinel when the code is blank.
            var proveedorFiltro = string.IsNullOrWhiteSpace(proveedor) ? "__SIN_PROVEEDOR__" : proveedor;
            var resumenTask = _cajaRepo.ObtenerResumenStockAsync(proveedor, cajaId);
            var movimientosTask = _cajaRepo.ObtenerMovimientosAsync(proveedorFiltro, cajaId, 250);

            await Task.WhenAll(resumenTask, movimientosTask);

            // Stale-load check; see _loadVersion.
            if (loadVersion != _loadVersion)
                return;

            var resumen = await resumenTask;
            EntradasReciba = resumen.EntradasGlobales;
            SalidasEntrega = resumen.SalidasGlobales;
            StockDisponible = resumen.StockGeneral;
            PendienteProveedor = Math.Max(0, resumen.PendienteConProveedor);
            // Shows the selected box's description, or "Todas las cajas activas" when no box is
            // selected.
            ResumenCaja = CajaSeleccionada?.Descripcion ?? "Todas las cajas activas";

            var movimientos = await movimientosTask;
            Movimientos.Clear();
            foreach (var item in movimientos)
                Movimientos.Add(item);
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("No fue posible cargar el kardex de cajas: " + ex.Message);
        }
    }

    /// <summary>
    /// Each option's Clave drives the logic above and its Etiqueta is the display text.
    /// </summary>
    public sealed record TipoMovimientoOption(string Clave, string Etiqueta);
    public sealed record CategoriaCajaOption(string Clave, string Etiqueta);
}
