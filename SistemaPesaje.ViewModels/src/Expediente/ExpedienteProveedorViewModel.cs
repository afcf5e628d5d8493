/*
 * Drives a per-supplier report screen. The constructor sets a default period from January 1 of the
 * current year to today, then starts loading suppliers without awaiting. Any change to supplier or
 * dates re-checks whether the query command may run. A query fetches the supplier summary, the
 * per-lot detail and a period-wide summary concurrently, fills DetalleLotes, and raises
 * notifications for the computed texts. Failures are reported as messages through Notificar.
 * Export is only signalled through ExportarPdfSolicitado, while ExportarPdfAsync writes the file
 * from whatever state is current.
 */
using System.Collections.ObjectModel;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.ViewModels.Base;
using System.Linq;
using System.Threading.Tasks;

namespace SistemaPesaje.ViewModels.Expediente;

public sealed class ExpedienteProveedorViewModel : ViewModelBase
{
    private readonly IReportesRepository _repo;
    private ProveedorFiltroDto? _proveedorSeleccionado;
    private DateTime? _fechaDesde;
    private DateTime? _fechaHasta;
    /// <summary>
    /// Starts as an empty instance so the computed texts can read Resumen before any query has run.
    /// </summary>
    private ReporteExpedienteProveedorResumenDto _resumen = new();
    /// <summary>
    /// Period-wide yield, used as the baseline in EvaluacionDetalle.
    /// </summary>
    private decimal _rendimientoGlobalPeriodo;
    private bool _tieneDatos;

    public ObservableCollection<ProveedorFiltroDto> Proveedores { get; } = new();
    public ObservableCollection<ReporteExpedienteProveedorLoteDto> DetalleLotes { get; } = new();

    public ExpedienteProveedorViewModel(IReportesRepository repo)
    {
        _repo = repo;
        ConsultarCommand = new RelayCommand(async () => await ConsultarAsync(), PuedeConsultar);
        // Export is enabled only while TieneDatos is true, and that property's setter re-raises
        // this command's CanExecuteChanged.
        ExportarPdfCommand = new RelayCommand(() => ExportarPdfSolicitado?.Invoke(), () => TieneDatos);
        FechaDesde = new DateTime(DateTime.Today.Year, 1, 1);
        FechaHasta = DateTime.Today;
        // The task is discarded. Its failures go to Notificar, which reaches only the handlers
        // subscribed by the time the exception is caught.
        _ = CargarProveedoresAsync();
    }

    public event Action<string>? Notificar;
    public event Action? ExportarPdfSolicitado;

    public ProveedorFiltroDto? ProveedorSeleccionado
    {
        get => _proveedorSeleccionado;
        set
        {
            if (SetProperty(ref _proveedorSeleccionado, value))
                ConsultarCommand.RaiseCanExecuteChanged();
        }
    }

    public DateTime? FechaDesde
    {
        get => _fechaDesde;
        set
        {
            if (SetProperty(ref _fechaDesde, value))
                ConsultarCommand.RaiseCanExecuteChanged();
        }
    }

    public DateTime? FechaHasta
    {
        get => _fechaHasta;
        set
        {
            if (SetProperty(ref _fechaHasta, value))
                ConsultarCommand.RaiseCanExecuteChanged();
        }
    }

    public ReporteExpedienteProveedorResumenDto Resumen
    {
        get => _resumen;
        // A changed summary refreshes every computed text, since they all read from it.
        private set
        {
            if (SetProperty(ref _resumen, value))
                RefrescarDerivados();
        }
    }

    public decimal RendimientoGlobalPeriodo
    {
        get => _rendimientoGlobalPeriodo;
        private set
        {
            if (SetProperty(ref _rendimientoGlobalPeriodo, value))
                RefrescarDerivados();
        }
    }

    public bool TieneDatos
    {
        get => _tieneDatos;
        private set
        {
            if (SetProperty(ref _tieneDatos, value))
                ExportarPdfCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Recomputed on each read. Its change notification comes from RefrescarDerivados, not from the
    /// date setters.
    /// </summary>
    public string PeriodoTexto => FechaDesde.HasValue && FechaHasta.HasValue
        ? $"{FechaDesde:dd/MM/yyyy} - {FechaHasta:dd/MM/yyyy}"
        : "Periodo no definido";

    /// <summary>
    /// Shows the prompt while Resumen has no supplier code.
    /// </summary>
    public string ProveedorTexto => string.IsNullOrWhiteSpace(Resumen.CodigoProveedor)
        ? "Selecciona un proveedor para generar su expediente"
        : Resumen.CodigoProveedor + " - " + Resumen.NombreCompleto;

    /// <summary>
    /// Bands are 85 and up, 75 up to 85, 65 up to 75, and below 65, so 80 gives "Bueno".
    /// EvaluacionColor uses the same thresholds.
    /// </summary>
    public string EvaluacionTexto
    {
        get
        {
            var rendimiento = Resumen.RendimientoGeneral;
            if (rendimiento >= 85) return "Excelente";
            if (rendimiento >= 75) return "Bueno";
            if (rendimiento >= 65) return "Regular";
            return "Revision";
        }
    }

    public string EvaluacionDetalle
    {
        get
        {
            // For example, 78.5 against a baseline of 80 gives -1.50, which prints "-1.50 pts
            // debajo". Non-negative deltas get an explicit plus sign, because N2 adds none.
            var delta = Resumen.RendimientoGeneral - RendimientoGlobalPeriodo;
            var comparacion = delta >= 0
                ? $"+{delta:N2} pts sobre el promedio global"
                : $"{delta:N2} pts debajo del promedio global";

            return $"{comparacion}. Rendimiento promedio por lote: {Resumen.RendimientoPromedio:N2}%.";
        }
    }

    public string EvaluacionColor
    {
        get
        {
            var rendimiento = Resumen.RendimientoGeneral;
            if (rendimiento >= 85) return "#047857";
            if (rendimiento >= 75) return "#2563EB";
            if (rendimiento >= 65) return "#B45309";
            return "#B91C1C";
        }
    }

    public RelayCommand ConsultarCommand { get; }
    public RelayCommand ExportarPdfCommand { get; }

    public async Task CargarProveedoresAsync()
    {
        try
        {
            // The previous code is remembered so a reload keeps that supplier if it is still
            // listed. Otherwise the first one is chosen, and an empty list leaves null, which
            // disables the query.
            var actual = ProveedorSeleccionado?.CodigoProveedor;
            var proveedores = await _repo.ObtenerProveedoresAsync();

            Proveedores.Clear();
            foreach (var proveedor in proveedores)
                Proveedores.Add(proveedor);

            ProveedorSeleccionado = Proveedores.FirstOrDefault(x => x.CodigoProveedor == actual)
                ?? Proveedores.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("No fue posible cargar proveedores: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the date parts are compared, so time of day is ignored. A single-day period, where
    /// start equals end, is allowed.
    /// </summary>
    private bool PuedeConsultar() =>
        ProveedorSeleccionado is not null
        && !string.IsNullOrWhiteSpace(ProveedorSeleccionado.CodigoProveedor)
        && FechaDesde.HasValue
        && FechaHasta.HasValue
        && FechaDesde.Value.Date <= FechaHasta.Value.Date;

    private async Task ConsultarAsync()
    {
        // Repeats the CanExecute check so the null-forgiving accesses below never meet null or an
        // inverted range.
        if (!PuedeConsultar())
            return;

        try
        {
            var codigoProveedor = ProveedorSeleccionado!.CodigoProveedor;
            var desde = FechaDesde!.Value.Date;
            var hasta = FechaHasta!.Value.Date;
            // All three requests start before any await so they run concurrently. The period-wide
            // one passes null instead of the supplier code.
            var resumenTask = _repo.ObtenerExpedienteProveedorResumenAsync(
                desde, hasta, codigoProveedor);

            var detalleTask = _repo.ObtenerExpedienteProveedorDetalleAsync(
                desde, hasta, codigoProveedor);

            var globalTask = _repo.ObtenerResumenAsync(desde, hasta, null);

            // If any request fails, this throws before any assignment, so the previously shown
            // results stay unchanged.
            await Task.WhenAll(resumenTask, detalleTask, globalTask);

            // Result does not block here because WhenAll has already completed every task.
            Resumen = resumenTask.Result;
            RendimientoGlobalPeriodo = globalTask.Result.RendimientoGlobal;

            DetalleLotes.Clear();
            foreach (var fila in detalleTask.Result)
                DetalleLotes.Add(fila);

            // Data counts as present if there are detail rows or the summary reports lots.
            TieneDatos = DetalleLotes.Count > 0 || Resumen.TotalLotes > 0;
            // Called unconditionally, because the setters above refresh only when SetProperty
            // reports a change. It is also what updates PeriodoTexto after the dates were edited.
            RefrescarDerivados();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("No fue posible consultar el expediente: " + ex.Message);
        }
    }

    public async Task ExportarPdfAsync(string path)
    {
        await ExpedienteProveedorPdfExporter.ExportarAsync(
            path,
            Resumen,
            DetalleLotes.ToList(),
            PeriodoTexto,
            RendimientoGlobalPeriodo,
            EvaluacionTexto,
            EvaluacionDetalle);
    }

    /// <summary>
    /// These five properties have no backing fields, so they must be notified explicitly whenever
    /// their inputs change.
    /// </summary>
    private void RefrescarDerivados()
    {
        OnPropertyChanged(nameof(PeriodoTexto));
        OnPropertyChanged(nameof(ProveedorTexto));
        OnPropertyChanged(nameof(EvaluacionTexto));
        OnPropertyChanged(nameof(EvaluacionDetalle));
        OnPropertyChanged(nameof(EvaluacionColor));
    }

}
