/*
 * Drives the reporting screen: it holds the date, supplier, customer, folio and year filters, runs
 * repository queries on command, and exposes totals, row collections and tab captions for the view
 * to bind. Each query method starts its repository calls together, waits for all of them, then
 * writes the totals properties and refills its collections in place, and finally raises change
 * notifications for the captions and has-data flags. The receipts, rejects and weekly queries
 * share one set of totals properties, so each takes its own copy of them. The export methods hand
 * the rows and totals to ReportesExcelExporter. The filter lists are loaded once when the view
 * model is built and again whenever RecargarFiltrosAsync is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Reportes;

public sealed class ReportesViewModel : ViewModelBase
{
    private readonly IReportesRepository _repo;

    /// <summary>
    /// The commands are created before Desde, Hasta and AnioSeleccionado are assigned because those
    /// setters call RaiseCanExecuteChanged on the commands.
    /// </summary>
    public ReportesViewModel(IReportesRepository repo)
    {
        _repo = repo;

        // Each command runs its query method and uses a predicate to decide whether it can run:
        // the three date-range reports need Desde on or before Hasta, the folio detail needs
        // non-blank text and the weekly report needs a positive year.
        ConsultarProveedorCommand = new RelayCommand(async () => await ConsultarProveedorAsync(), PuedeConsultarPorFecha);
        ConsultarRezagaCommand = new RelayCommand(async () => await ConsultarRezagaAsync(), PuedeConsultarPorFecha);
        ConsultarEmbarquesCommand = new RelayCommand(async () => await ConsultarEmbarquesAsync(), PuedeConsultarPorFecha);
        ConsultarDetalleEmbarqueCommand = new RelayCommand(async () => await ConsultarDetalleEmbarqueAsync(), () => !string.IsNullOrWhiteSpace(FolioEmbarqueDetalle));
        // The box-situation query takes no filter, so its command is given no predicate.
        ConsultarSituacionCajasCommand = new RelayCommand(async () => await ConsultarSituacionCajasAsync(), null);
        ConsultarSemanalCommand = new RelayCommand(async () => await ConsultarSemanalAsync(), PuedeConsultarSemanal);

        // Starting filters: the last 30 days up to today and the current year, until
        // CargarFiltrosAsync picks a year from the ones that have data.
        Desde = DateTime.Today.AddDays(-30);
        Hasta = DateTime.Today;
        AnioSeleccionado = DateTime.Today.Year;

        // The "all" entries are added and selected right away, so the lists have a valid selection
        // before the asynchronous load fills them.
        Proveedores.Add(_todos);
        ProveedorSeleccionado = _todos;
        ClientesEmbarque.Add(_todosClientes);
        ClienteEmbarqueSeleccionado = _todosClientes;

        // The load is started and not awaited, so the constructor returns while the repository
        // calls are still running.
        _ = CargarFiltrosAsync();
    }

    /// <summary>
    /// Entry meaning "all suppliers". Its empty code makes the query methods pass null instead of a
    /// supplier code, and CargarFiltrosAsync puts it back at the top of the list on every reload.
    /// </summary>
    private readonly ProveedorFiltroDto _todos = new()
    {
        CodigoProveedor = "",
        NombreCompleto = "Todos los proveedores"
    };

    /// <summary>
    /// Entry meaning "all customers". Its empty key makes ConsultarEmbarquesAsync pass null as the
    /// customer filter.
    /// </summary>
    private readonly ClienteFiltroDto _todosClientes = new()
    {
        ClaveCliente = "",
        NombreCliente = ""
    };

    /// <summary>
    /// The collections are never replaced, only cleared and refilled, so the view's bindings stay
    /// attached to the same instances.
    /// </summary>
    public ObservableCollection<ProveedorFiltroDto> Proveedores { get; } = new();
    public ObservableCollection<ClienteFiltroDto> ClientesEmbarque { get; } = new();
    public ObservableCollection<int> AniosDisponibles { get; } = new();
    public ObservableCollection<ReporteProveedorDto> PorProveedor { get; } = new();
    public ObservableCollection<ReporteProveedorLoteDto> DetallePorLote { get; } = new();
    public ObservableCollection<ReporteRezagaLoteDto> DetalleRezagaPorLote { get; } = new();
    public ObservableCollection<ReporteEmbarqueDto> DetalleEmbarques { get; } = new();
    public ObservableCollection<ReporteEmbarqueDetalleFolioDto> DetalleEmbarquePorFolio { get; } = new();
    public ObservableCollection<ReporteCajaResumenLineaDto> ResumenCajas { get; } = new();
    public ObservableCollection<ReporteCajaProveedorDto> SituacionCajasPorProveedor { get; } = new();
    public ObservableCollection<ReporteSemanaDto> PorSemana { get; } = new();
    public ObservableCollection<ReporteProveedorLoteDto> DetallePorLoteSemanal { get; } = new();

    private DateTime _desde;
    public DateTime Desde
    {
        get => _desde;
        // The value is stored without an equality check, so PropertyChanged and the can-execute
        // refresh of the three date-range commands fire on every assignment.
        set
        {
            _desde = value;
            OnPropertyChanged();
            ConsultarProveedorCommand.RaiseCanExecuteChanged();
            ConsultarRezagaCommand.RaiseCanExecuteChanged();
            ConsultarEmbarquesCommand.RaiseCanExecuteChanged();
        }
    }

    private DateTime _hasta;
    public DateTime Hasta
    {
        get => _hasta;
        set
        {
            _hasta = value;
            OnPropertyChanged();
            ConsultarProveedorCommand.RaiseCanExecuteChanged();
            ConsultarRezagaCommand.RaiseCanExecuteChanged();
            ConsultarEmbarquesCommand.RaiseCanExecuteChanged();
        }
    }

    private ProveedorFiltroDto? _proveedorSeleccionado;
    public ProveedorFiltroDto? ProveedorSeleccionado
    {
        get => _proveedorSeleccionado;
        set
        {
            // The filter label is raised only when the selection actually changes.
            if (SetProperty(ref _proveedorSeleccionado, value))
                OnPropertyChanged(nameof(ProveedorFiltroTexto));
        }
    }

    private ClienteFiltroDto? _clienteEmbarqueSeleccionado;
    public ClienteFiltroDto? ClienteEmbarqueSeleccionado
    {
        get => _clienteEmbarqueSeleccionado;
        set
        {
            if (SetProperty(ref _clienteEmbarqueSeleccionado, value))
                OnPropertyChanged(nameof(ClienteEmbarqueFiltroTexto));
        }
    }

    private string _folioEmbarqueDetalle = "";
    public string FolioEmbarqueDetalle
    {
        get => _folioEmbarqueDetalle;
        set
        {
            // Re-evaluates the folio command so it turns on or off as the text becomes blank or
            // non-blank.
            if (SetProperty(ref _folioEmbarqueDetalle, value))
                ConsultarDetalleEmbarqueCommand.RaiseCanExecuteChanged();
        }
    }

    private int _anioSeleccionado;
    public int AnioSeleccionado
    {
        get => _anioSeleccionado;
        set
        {
            // A new year updates the year label and re-checks whether the weekly command can run.
            if (SetProperty(ref _anioSeleccionado, value))
            {
                OnPropertyChanged(nameof(AnioTexto));
                ConsultarSemanalCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private int _totalLotes;
    public int TotalLotes { get => _totalLotes; private set => SetProperty(ref _totalLotes, value); }

    private decimal _kgReciba;
    /// <summary>
    /// From here on, each totals setter raises the computed properties built from that value, and
    /// only when SetProperty reports a change. Leave a raise out and the bound computed figure
    /// would keep its old value.
    /// </summary>
    public decimal KgReciba { get => _kgReciba; private set { if (SetProperty(ref _kgReciba, value)) { OnPropertyChanged(nameof(KgPromCaja)); OnPropertyChanged(nameof(RendimientoGlobal)); } } }

    private decimal _kgRezaga1;
    /// <summary>
    /// The two reject weights feed KgSalidas, and through it KgDeshidratacion and
    /// DeshidratacionPct, so a change to either raises all of them.
    /// </summary>
    public decimal KgRezaga1 { get => _kgRezaga1; private set { if (SetProperty(ref _kgRezaga1, value)) { OnPropertyChanged(nameof(KgSalidas)); OnPropertyChanged(nameof(KgNeto)); OnPropertyChanged(nameof(KgDeshidratacion)); OnPropertyChanged(nameof(DeshidratacionPct)); } } }

    private decimal _kgRezaga2;
    public decimal KgRezaga2 { get => _kgRezaga2; private set { if (SetProperty(ref _kgRezaga2, value)) { OnPropertyChanged(nameof(KgSalidas)); OnPropertyChanged(nameof(KgNeto)); OnPropertyChanged(nameof(KgDeshidratacion)); OnPropertyChanged(nameof(DeshidratacionPct)); } } }

    private decimal _kgRezagaEmbarcada;
    public decimal KgRezagaEmbarcada { get => _kgRezagaEmbarcada; private set { if (SetProperty(ref _kgRezagaEmbarcada, value)) { OnPropertyChanged(nameof(KgDeshidratacion)); OnPropertyChanged(nameof(DeshidratacionPct)); } } }

    private decimal _kgDeshidratacionCapturada;
    public decimal KgDeshidratacionCapturada { get => _kgDeshidratacionCapturada; private set => SetProperty(ref _kgDeshidratacionCapturada, value); }

    private decimal _kgExportacionEstimada;
    public decimal KgExportacionEstimada { get => _kgExportacionEstimada; private set { if (SetProperty(ref _kgExportacionEstimada, value)) { OnPropertyChanged(nameof(KgNeto)); OnPropertyChanged(nameof(RendimientoGlobal)); } } }

    private int _cajasTotal;
    public int CajasTotal { get => _cajasTotal; private set { if (SetProperty(ref _cajasTotal, value)) OnPropertyChanged(nameof(KgPromCaja)); } }

    private int _tarimasTotal;
    public int TarimasTotal { get => _tarimasTotal; private set => SetProperty(ref _tarimasTotal, value); }

    private decimal _rendimientoPromedio;
    public decimal RendimientoPromedio { get => _rendimientoPromedio; private set => SetProperty(ref _rendimientoPromedio, value); }

    private int _totalEmbarques;
    public int TotalEmbarques { get => _totalEmbarques; private set => SetProperty(ref _totalEmbarques, value); }

    private int _tarimasEmbarqueTotal;
    public int TarimasEmbarqueTotal { get => _tarimasEmbarqueTotal; private set => SetProperty(ref _tarimasEmbarqueTotal, value); }

    private int _cajasEmbarqueTotal;
    public int CajasEmbarqueTotal { get => _cajasEmbarqueTotal; private set { if (SetProperty(ref _cajasEmbarqueTotal, value)) OnPropertyChanged(nameof(KgPromCajaEmbarque)); } }

    private decimal _kgEmbarqueTotal;
    public decimal KgEmbarqueTotal { get => _kgEmbarqueTotal; private set { if (SetProperty(ref _kgEmbarqueTotal, value)) OnPropertyChanged(nameof(KgPromCajaEmbarque)); } }

    private int _tarimasDetalleEmbarqueTotal;
    public int TarimasDetalleEmbarqueTotal { get => _tarimasDetalleEmbarqueTotal; private set => SetProperty(ref _tarimasDetalleEmbarqueTotal, value); }

    private int _cajasDetalleEmbarqueTotal;
    public int CajasDetalleEmbarqueTotal { get => _cajasDetalleEmbarqueTotal; private set => SetProperty(ref _cajasDetalleEmbarqueTotal, value); }

    private decimal _kgDetalleEmbarqueTotal;
    public decimal KgDetalleEmbarqueTotal { get => _kgDetalleEmbarqueTotal; private set => SetProperty(ref _kgDetalleEmbarqueTotal, value); }

    private int _cajasPropiasConProveedor;
    public int CajasPropiasConProveedor { get => _cajasPropiasConProveedor; private set => SetProperty(ref _cajasPropiasConProveedor, value); }

    private int _cajasProveedorEnPlanta;
    public int CajasProveedorEnPlanta { get => _cajasProveedorEnPlanta; private set => SetProperty(ref _cajasProveedorEnPlanta, value); }

    private int _cajasPropiasEnPlanta;
    public int CajasPropiasEnPlanta { get => _cajasPropiasEnPlanta; private set => SetProperty(ref _cajasPropiasEnPlanta, value); }

    private int _cajasRecuperadasClienteResumen;
    public int CajasRecuperadasClienteResumen { get => _cajasRecuperadasClienteResumen; private set => SetProperty(ref _cajasRecuperadasClienteResumen, value); }

    /// <summary>
    /// Total output as the sum of both reject weights, for example 100 + 50 = 150.
    /// </summary>
    public decimal KgSalidas => KgRezaga1 + KgRezaga2;
    public decimal KgNeto => KgExportacionEstimada;

    /// <summary>
    /// Average weight per box, for example 1200 kg over 60 boxes gives 20. With no boxes it gives 0
    /// instead of dividing by zero.
    /// </summary>
    public decimal KgPromCaja => CajasTotal > 0 ? KgReciba / CajasTotal : 0m;
    /// <summary>
    /// Yield as a percentage of the weight received, for example 800 / 1000 * 100 = 80. With
    /// nothing received it gives 0.
    /// </summary>
    public decimal RendimientoGlobal => KgReciba > 0 ? KgExportacionEstimada / KgReciba * 100m : 0m;
    /// <summary>
    /// Output weight not accounted for by shipped rejects, for example 150 - 120 = 30. It is held
    /// at 0 when the shipped weight is equal or larger, for example 160, so it never goes negative.
    /// </summary>
    public decimal KgDeshidratacion => KgSalidas > KgRezagaEmbarcada ? KgSalidas - KgRezagaEmbarcada : 0m;
    /// <summary>
    /// That shortfall as a percentage of the output, for example 30 / 150 * 100 = 20, or 0 when
    /// there is no output.
    /// </summary>
    public decimal DeshidratacionPct => KgSalidas > 0 ? KgDeshidratacion / KgSalidas * 100m : 0m;
    public decimal KgPromCajaEmbarque => CajasEmbarqueTotal > 0 ? KgEmbarqueTotal / CajasEmbarqueTotal : 0m;

    /// <summary>
    /// Falls back to the "all" entry's label when nothing is selected. The exports use this text as
    /// the filter description.
    /// </summary>
    public string ProveedorFiltroTexto => ProveedorSeleccionado?.Etiqueta ?? _todos.Etiqueta;
    public string ClienteEmbarqueFiltroTexto => ClienteEmbarqueSeleccionado?.Etiqueta ?? _todosClientes.Etiqueta;
    /// <summary>
    /// A year of zero or less shows the placeholder text instead of a number.
    /// </summary>
    public string AnioTexto => AnioSeleccionado > 0 ? AnioSeleccionado.ToString() : "Sin anio";

    /// <summary>
    /// Each caption and has-data flag is computed from a collection's Count. Filling a collection
    /// does not notify these properties, so every query method raises them by name after refilling.
    /// </summary>
    public string ResumenProveedorTabHeader => $"Resumen por proveedor ({PorProveedor.Count})";
    public string DetalleProveedorTabHeader => $"Detalle por lote ({DetallePorLote.Count})";
    public string DetalleRezagaTabHeader => $"Detalle por lote ({DetalleRezagaPorLote.Count})";
    public string DetalleEmbarquesTabHeader => $"Detalle de embarques ({DetalleEmbarques.Count})";
    public string DetalleEmbarquePorFolioTabHeader => $"Detalle por folio ({DetalleEmbarquePorFolio.Count})";
    public string ResumenCajasTabHeader => $"Resumen por caja ({ResumenCajas.Count})";
    public string SituacionCajasTabHeader => $"Detalle por proveedor ({SituacionCajasPorProveedor.Count})";
    public string ResumenSemanalTabHeader => $"Resumen por semana ({PorSemana.Count})";
    public string DetalleSemanalTabHeader => $"Detalle por lote ({DetallePorLoteSemanal.Count})";

    public bool TieneDatosProveedor => PorProveedor.Count > 0 || DetallePorLote.Count > 0;
    public bool TieneDatosRezaga => DetalleRezagaPorLote.Count > 0;
    public bool TieneDatosEmbarques => DetalleEmbarques.Count > 0;
    public bool TieneDatosDetalleEmbarque => DetalleEmbarquePorFolio.Count > 0;
    public bool TieneDatosSituacionCajas => SituacionCajasPorProveedor.Count > 0;
    public bool TieneDatosSemanales => PorSemana.Count > 0 || DetallePorLoteSemanal.Count > 0;

    public RelayCommand ConsultarProveedorCommand { get; }
    public RelayCommand ConsultarRezagaCommand { get; }
    public RelayCommand ConsultarEmbarquesCommand { get; }
    public RelayCommand ConsultarDetalleEmbarqueCommand { get; }
    public RelayCommand ConsultarSituacionCajasCommand { get; }
    public RelayCommand ConsultarSemanalCommand { get; }

    /// <summary>
    /// Compares dates only, so a range that starts and ends on the same day is allowed whatever the
    /// time parts are.
    /// </summary>
    private bool PuedeConsultarPorFecha() => Desde.Date <= Hasta.Date;
    private bool PuedeConsultarSemanal() => AnioSeleccionado > 0;

    public async Task RecargarFiltrosAsync()
        => await CargarFiltrosAsync();

    /// <summary>
    /// Fetches suppliers, customers and years in parallel, rebuilds the three lists, then restores
    /// the earlier choices where they still exist.
    /// </summary>
    private async Task CargarFiltrosAsync()
    {
        var proveedoresTask = _repo.ObtenerProveedoresAsync();
        var clientesTask = _repo.ObtenerClientesEmbarqueAsync();
        var aniosTask = _repo.ObtenerAniosConDatosAsync();
        await Task.WhenAll(proveedoresTask, clientesTask, aniosTask);

        // The current selections are read before the lists are cleared, because the rebuild and
        // the fallbacks below replace them.
        var codigoProveedorActual = ProveedorSeleccionado?.CodigoProveedor ?? "";
        var clienteActual = ClienteEmbarqueSeleccionado?.ValorFiltro ?? "";
        var anioActual = AnioSeleccionado;

        Proveedores.Clear();
        Proveedores.Add(_todos);
        foreach (var h in await proveedoresTask)
            Proveedores.Add(h);

        // Matches the earlier choice by code, ignoring case. If that code is gone, or the
        // selection was the "all" entry with its empty code, the "all" entry is selected again.
        ProveedorSeleccionado = Proveedores.FirstOrDefault(x =>
            string.Equals(x.CodigoProveedor, codigoProveedorActual, StringComparison.OrdinalIgnoreCase))
            ?? _todos;

        ClientesEmbarque.Clear();
        ClientesEmbarque.Add(_todosClientes);
        foreach (var h in await clientesTask)
            ClientesEmbarque.Add(h);

        ClienteEmbarqueSeleccionado = ClientesEmbarque.FirstOrDefault(x =>
            string.Equals(x.ValorFiltro, clienteActual, StringComparison.OrdinalIgnoreCase))
            ?? _todosClientes;

        AniosDisponibles.Clear();
        foreach (var h in await aniosTask)
            AniosDisponibles.Add(h);

        // Keeps the earlier year if it is still listed, otherwise takes the first year returned.
        // An empty result leaves AnioSeleccionado unchanged.
        if (AniosDisponibles.Count > 0)
            AnioSeleccionado = AniosDisponibles.Contains(anioActual) ? anioActual : AniosDisponibles[0];
    }

    private async Task ConsultarProveedorAsync()
    {
        // A blank code, from the "all" entry or from no selection, becomes null, so the queries
        // get no supplier filter.
        var proveedorSeleccionado = string.IsNullOrWhiteSpace(ProveedorSeleccionado?.CodigoProveedor)
            ? null
            : ProveedorSeleccionado.CodigoProveedor;

        // The three queries run at the same time. Awaiting the tasks again after WhenAll only
        // reads results that are already there.
        var resumenTask = _repo.ObtenerResumenAsync(Desde, Hasta, proveedorSeleccionado);
        var proveedoresTask = _repo.ObtenerPorProveedorAsync(Desde, Hasta, proveedorSeleccionado);
        var detalleTask = _repo.ObtenerDetallePorLoteAsync(Desde, Hasta, proveedorSeleccionado);

        await Task.WhenAll(resumenTask, proveedoresTask, detalleTask);

        // The receipts, rejects and weekly queries all write the same summary fields, so the
        // totals on screen are those of whichever ran last. Each query keeps its own copy of the
        // summary right away, and its export writes that copy.
        AplicarResumen(await resumenTask);
        _resumenProveedor = ConstruirResumenActual();

        // Rows are added one at a time, which raises one collection change for each row.
        PorProveedor.Clear();
        foreach (var h in await proveedoresTask)
            PorProveedor.Add(h);

        DetallePorLote.Clear();
        foreach (var h in await detalleTask)
            DetallePorLote.Add(h);

        // Updated only after both collections are full, so the captions show the final counts.
        OnPropertyChanged(nameof(ResumenProveedorTabHeader));
        OnPropertyChanged(nameof(DetalleProveedorTabHeader));
        OnPropertyChanged(nameof(TieneDatosProveedor));
    }

    private async Task ConsultarRezagaAsync()
    {
        var proveedorSeleccionado = string.IsNullOrWhiteSpace(ProveedorSeleccionado?.CodigoProveedor)
            ? null
            : ProveedorSeleccionado.CodigoProveedor;

        var resumenTask = _repo.ObtenerResumenRezagaAsync(Desde, Hasta, proveedorSeleccionado);
        var detalleTask = _repo.ObtenerDetalleRezagaPorLoteAsync(Desde, Hasta, proveedorSeleccionado);

        await Task.WhenAll(resumenTask, detalleTask);

        AplicarResumen(await resumenTask);
        _resumenRezaga = ConstruirResumenActual();

        DetalleRezagaPorLote.Clear();
        foreach (var h in await detalleTask)
            DetalleRezagaPorLote.Add(h);

        OnPropertyChanged(nameof(DetalleRezagaTabHeader));
        OnPropertyChanged(nameof(TieneDatosRezaga));
    }

    private async Task ConsultarEmbarquesAsync()
    {
        var clienteSeleccionado = string.IsNullOrWhiteSpace(ClienteEmbarqueSeleccionado?.ValorFiltro)
            ? null
            : ClienteEmbarqueSeleccionado.ValorFiltro;

        var resumenTask = _repo.ObtenerResumenEmbarquesAsync(Desde, Hasta, clienteSeleccionado);
        var detalleTask = _repo.ObtenerDetalleEmbarquesAsync(Desde, Hasta, clienteSeleccionado);

        await Task.WhenAll(resumenTask, detalleTask);

        // The shipment totals have their own properties, which only this query writes, so no
        // snapshot is taken here.
        AplicarResumenEmbarques(await resumenTask);

        DetalleEmbarques.Clear();
        foreach (var h in await detalleTask)
            DetalleEmbarques.Add(h);

        OnPropertyChanged(nameof(DetalleEmbarquesTabHeader));
        OnPropertyChanged(nameof(TieneDatosEmbarques));
    }

    private async Task ConsultarDetalleEmbarqueAsync()
    {
        // The trimmed text is what gets queried, so " 123 " is sent as "123".
        var folio = (FolioEmbarqueDetalle ?? "").Trim();

        var resumenTask = _repo.ObtenerResumenEmbarquePorFolioAsync(folio);
        var detalleTask = _repo.ObtenerDetalleEmbarquePorFolioAsync(folio);

        await Task.WhenAll(resumenTask, detalleTask);

        var resumen = await resumenTask;
        // The folio totals use their own properties, separate from the shipment range totals, so
        // the two reports don't overwrite each other.
        TarimasDetalleEmbarqueTotal = resumen.TarimasTotal;
        CajasDetalleEmbarqueTotal = resumen.CajasTotal;
        KgDetalleEmbarqueTotal = resumen.KgEmbarqueTotal;

        DetalleEmbarquePorFolio.Clear();
        foreach (var h in await detalleTask)
            DetalleEmbarquePorFolio.Add(h);

        OnPropertyChanged(nameof(DetalleEmbarquePorFolioTabHeader));
        OnPropertyChanged(nameof(TieneDatosDetalleEmbarque));
    }

    private async Task ConsultarSituacionCajasAsync()
    {
        var resumenTask = _repo.ObtenerResumenSituacionCajasAsync();
        var resumenLineasTask = _repo.ObtenerResumenLineasSituacionCajasAsync();
        var detalleTask = _repo.ObtenerDetalleSituacionCajasAsync();

        await Task.WhenAll(resumenTask, resumenLineasTask, detalleTask);

        // Totals come from one query and the line rows and per-supplier rows from two others, all
        // read together.
        AplicarResumenSituacionCajas(await resumenTask);

        ResumenCajas.Clear();
        foreach (var h in await resumenLineasTask)
            ResumenCajas.Add(h);

        SituacionCajasPorProveedor.Clear();
        foreach (var h in await detalleTask)
            SituacionCajasPorProveedor.Add(h);

        OnPropertyChanged(nameof(ResumenCajasTabHeader));
        OnPropertyChanged(nameof(SituacionCajasTabHeader));
        OnPropertyChanged(nameof(TieneDatosSituacionCajas));
    }

    private async Task ConsultarSemanalAsync()
    {
        var resumenTask = _repo.ObtenerResumenSemanalAsync(AnioSeleccionado);
        var semanasTask = _repo.ObtenerPorSemanaAsync(AnioSeleccionado);
        var detalleTask = _repo.ObtenerDetallePorLoteSemanalAsync(AnioSeleccionado);

        await Task.WhenAll(resumenTask, semanasTask, detalleTask);

        // The weekly query fills the same shared totals as the receipts and rejects reports, and
        // its snapshot is taken right after.
        AplicarResumen(await resumenTask);
        _resumenSemanal = ConstruirResumenActual();

        PorSemana.Clear();
        foreach (var h in await semanasTask)
            PorSemana.Add(h);

        DetallePorLoteSemanal.Clear();
        foreach (var h in await detalleTask)
            DetallePorLoteSemanal.Add(h);

        OnPropertyChanged(nameof(ResumenSemanalTabHeader));
        OnPropertyChanged(nameof(DetalleSemanalTabHeader));
        OnPropertyChanged(nameof(TieneDatosSemanales));
    }

    /// <summary>
    /// Writes the ten shared totals properties. Their setters raise the dependent computed figures,
    /// so afterwards the screen shows this result's numbers.
    /// </summary>
    private void AplicarResumen(ReporteResumenDto resumen)
    {
        TotalLotes = resumen.TotalLotes;
        KgReciba = resumen.KgReciba;
        KgRezaga1 = resumen.KgRezaga1;
        KgRezaga2 = resumen.KgRezaga2;
        KgRezagaEmbarcada = resumen.KgRezagaEmbarcada;
        KgDeshidratacionCapturada = resumen.KgDeshidratacionCapturada;
        KgExportacionEstimada = resumen.KgExportacionEstimada;
        CajasTotal = resumen.CajasTotal;
        TarimasTotal = resumen.TarimasTotal;
        RendimientoPromedio = resumen.RendimientoPromedio;
    }

    private void AplicarResumenEmbarques(ReporteEmbarqueResumenDto resumen)
    {
        TotalEmbarques = resumen.TotalEmbarques;
        TarimasEmbarqueTotal = resumen.TarimasTotal;
        CajasEmbarqueTotal = resumen.CajasTotal;
        KgEmbarqueTotal = resumen.KgEmbarqueTotal;
    }

    private void AplicarResumenSituacionCajas(ReporteCajaResumenDto resumen)
    {
        CajasPropiasConProveedor = resumen.CajasPropiasConProveedor;
        CajasProveedorEnPlanta = resumen.CajasProveedorEnPlanta;
        CajasPropiasEnPlanta = resumen.CajasPropiasEnPlanta;
        CajasRecuperadasClienteResumen = resumen.CajasRecuperadasCliente;
    }

    /// <summary>
    /// Exports the receipts report with the current date range and filter text and the snapshot
    /// taken by the last receipts query. ToList copies the rows into lists as they stand now.
    /// </summary>
    public async Task ExportarExcelProveedorAsync(string path)
        => await ReportesExcelExporter.ExportarProveedorAsync(
            path,
            Desde,
            Hasta,
            ProveedorFiltroTexto,
            _resumenProveedor,
            PorProveedor.ToList(),
            DetallePorLote.ToList());

    public async Task ExportarExcelRezagaAsync(string path)
        => await ReportesExcelExporter.ExportarRezagaAsync(
            path,
            Desde,
            Hasta,
            ProveedorFiltroTexto,
            _resumenRezaga,
            DetalleRezagaPorLote.ToList());

    /// <summary>
    /// Builds the totals from the live shipment properties, since only ConsultarEmbarquesAsync
    /// writes them.
    /// </summary>
    public async Task ExportarExcelEmbarquesAsync(string path)
        => await ReportesExcelExporter.ExportarEmbarquesAsync(
            path,
            Desde,
            Hasta,
            ClienteEmbarqueFiltroTexto,
            ConstruirResumenEmbarquesActual(),
            DetalleEmbarques.ToList());

    /// <summary>
    /// Passes the folio as its current, untrimmed text. The shipment count is 1 when that text is
    /// non-blank and 0 otherwise.
    /// </summary>
    public async Task ExportarExcelDetalleEmbarqueAsync(string path)
        => await ReportesExcelExporter.ExportarDetalleEmbarqueAsync(
            path,
            FolioEmbarqueDetalle,
            new ReporteEmbarqueResumenDto
            {
                TotalEmbarques = !string.IsNullOrWhiteSpace(FolioEmbarqueDetalle) ? 1 : 0,
                TarimasTotal = TarimasDetalleEmbarqueTotal,
                CajasTotal = CajasDetalleEmbarqueTotal,
                KgEmbarqueTotal = KgDetalleEmbarqueTotal
            },
            DetalleEmbarquePorFolio.ToList());

    /// <summary>
    /// This report has no date or filter arguments, only the live box totals and both row lists.
    /// </summary>
    public async Task ExportarExcelSituacionCajasAsync(string path)
        => await ReportesExcelExporter.ExportarSituacionCajasAsync(
            path,
            ConstruirResumenSituacionCajasActual(),
            ResumenCajas.ToList(),
            SituacionCajasPorProveedor.ToList());

    /// <summary>
    /// The weekly export labels the report with the year selected at export time.
    /// </summary>
    public async Task ExportarExcelSemanalAsync(string path)
        => await ReportesExcelExporter.ExportarSemanalAsync(
            path,
            AnioSeleccionado,
            _resumenSemanal,
            PorSemana.ToList(),
            DetallePorLoteSemanal.ToList());

    /// <summary>
    /// Each summary-based report's totals as its own last query applied them, taken with
    /// ConstruirResumenActual right after that query's AplicarResumen. Empty until it runs.
    /// </summary>
    private ReporteResumenDto _resumenProveedor = new(), _resumenRezaga = new(), _resumenSemanal = new();

    /// <summary>
    /// Copies the ten shared totals into a new object, so later queries that overwrite the
    /// properties don't change a snapshot already taken.
    /// </summary>
    private ReporteResumenDto ConstruirResumenActual() => new()
    {
        TotalLotes = TotalLotes,
        KgReciba = KgReciba,
        KgRezaga1 = KgRezaga1,
        KgRezaga2 = KgRezaga2,
        KgRezagaEmbarcada = KgRezagaEmbarcada,
        KgDeshidratacionCapturada = KgDeshidratacionCapturada,
        KgExportacionEstimada = KgExportacionEstimada,
        CajasTotal = CajasTotal,
        TarimasTotal = TarimasTotal,
        RendimientoPromedio = RendimientoPromedio
    };

    /// <summary>
    /// Gathers the range shipment totals into the DTO shape the exporter takes.
    /// </summary>
    private ReporteEmbarqueResumenDto ConstruirResumenEmbarquesActual() => new()
    {
        TotalEmbarques = TotalEmbarques,
        TarimasTotal = TarimasEmbarqueTotal,
        CajasTotal = CajasEmbarqueTotal,
        KgEmbarqueTotal = KgEmbarqueTotal
    };

    /// <summary>
    /// Gathers the box-situation totals. CajasRecuperadasClienteResumen is written back to the
    /// DTO's CajasRecuperadasCliente.
    /// </summary>
    private ReporteCajaResumenDto ConstruirResumenSituacionCajasActual() => new()
    {
        CajasPropiasConProveedor = CajasPropiasConProveedor,
        CajasProveedorEnPlanta = CajasProveedorEnPlanta,
        CajasPropiasEnPlanta = CajasPropiasEnPlanta,
        CajasRecuperadasCliente = CajasRecuperadasClienteResumen
    };
}
