/*
 * Drives the home dashboard: it holds year, week or date-range, and mango-type filters, queries
 * the reports repository for a summary, and exposes each figure as a bindable property. The host
 * calls ActualizarOrigenAsync when the data source changes. With a usable database it reloads the
 * filter lists and queries; otherwise it zeroes the figures and puts the error in Estado. Each
 * filter setter also re-raises TituloPeriodo and the command's can-execute state.
 * CargarFiltrosAsync remembers the current selections before rebuilding the lists and re-selects
 * matching items afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Inicio;

public sealed class InicioViewModel : ViewModelBase
{
    /// <summary>
    /// A null Semana with EsFiltroPorFecha false means all weeks; a null Semana with it true
    /// switches to the FechaDesde–FechaHasta range; a number selects that week.
    /// </summary>
    public sealed class SemanaOption
    {
        public int? Semana { get; init; }
        public bool EsFiltroPorFecha { get; init; }
        public string Etiqueta { get; init; } = "";
    }

    /// <summary>
    /// Stays null until ActualizarOrigenAsync supplies it, and queries return early while it is
    /// null.
    /// </summary>
    private IReportesRepository? _repo;

    private bool _baseDisponible;
    private string? _ultimoErrorBase;

    public ObservableCollection<int> AniosDisponibles { get; } = new();
    public ObservableCollection<SemanaOption> Semanas { get; } = new();
    public ObservableCollection<TipoMangoFiltroDto> TiposMango { get; } = new();

    private int _anioSeleccionado;
    private SemanaOption? _semanaSeleccionada;
    private TipoMangoFiltroDto? _tipoMangoSeleccionado;
    private DateTime _fechaDesde;
    private DateTime _fechaHasta;

    private int _totalLotes;
    private decimal _kgRecibidos;
    private decimal _kgRezagaTotal;
    private decimal _kgRezagaEmbarcada;
    private decimal _kgDeshidratacionCapturada;
    private decimal _kgExportacionEstimada;
    private decimal _rendimientoPorcentaje;
    private decimal _deshidratacionEstimadaKg;
    private decimal _deshidratacionEstimadaPct;
    private int _tarimasTotal;
    private int _cajasTotal;
    private decimal _kgPromedioCaja;
    private string _estado = "";

    public InicioViewModel()
    {
        // PuedeConsultar reads BaseDisponible, which starts false, so the command stays disabled
        // until a source is set. Errors from the query are caught inside ConsultarAsync.
        ConsultarCommand = new RelayCommand(async () => await ConsultarAsync(), PuedeConsultar);
        Estado = "Configura la conexión para consultar el dashboard.";

        var hoy = DateTime.Today;
        // DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the number of days since Monday:
        // Wednesday (3) goes back 2 days, and Sunday (0) goes back 6.
        var lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        FechaDesde = lunes;
        FechaHasta = hoy;

        // These placeholder options give the combos a selection before the database is reached;
        // CargarFiltrosAsync rebuilds them.
        Semanas.Add(new SemanaOption { Semana = null, Etiqueta = "Todas las semanas" });
        Semanas.Add(new SemanaOption { Semana = null, Etiqueta = "Fecha", EsFiltroPorFecha = true });
        SemanaSeleccionada = Semanas[0];

        TiposMango.Add(new TipoMangoFiltroDto { Nombre = "" });
        TipoMangoSeleccionado = TiposMango[0];
        AnioSeleccionado = DateTime.Today.Year;
    }

    public int AnioSeleccionado
    {
        get => _anioSeleccionado;
        set
        {
            if (SetProperty(ref _anioSeleccionado, value))
            {
                OnPropertyChanged(nameof(TituloPeriodo));
                ConsultarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public SemanaOption? SemanaSeleccionada
    {
        get => _semanaSeleccionada;
        set
        {
            if (SetProperty(ref _semanaSeleccionada, value))
            {
                OnPropertyChanged(nameof(EsFiltroPorFecha));
                OnPropertyChanged(nameof(TituloPeriodo));
                ConsultarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public TipoMangoFiltroDto? TipoMangoSeleccionado
    {
        get => _tipoMangoSeleccionado;
        set
        {
            if (SetProperty(ref _tipoMangoSeleccionado, value))
            {
                OnPropertyChanged(nameof(TituloPeriodo));
                ConsultarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DateTime FechaDesde
    {
        get => _fechaDesde;
        set
        {
            if (SetProperty(ref _fechaDesde, value))
            {
                OnPropertyChanged(nameof(TituloPeriodo));
                ConsultarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DateTime FechaHasta
    {
        get => _fechaHasta;
        set
        {
            if (SetProperty(ref _fechaHasta, value))
            {
                OnPropertyChanged(nameof(TituloPeriodo));
                ConsultarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True only when the "Fecha" option is selected; a null selection counts as false.
    /// </summary>
    public bool EsFiltroPorFecha => SemanaSeleccionada?.EsFiltroPorFecha == true;

    public int TotalLotes { get => _totalLotes; private set => SetProperty(ref _totalLotes, value); }
    public decimal KgRecibidos { get => _kgRecibidos; private set => SetProperty(ref _kgRecibidos, value); }
    public decimal KgRezagaTotal { get => _kgRezagaTotal; private set => SetProperty(ref _kgRezagaTotal, value); }
    public decimal KgRezagaEmbarcada { get => _kgRezagaEmbarcada; private set => SetProperty(ref _kgRezagaEmbarcada, value); }
    public decimal KgDeshidratacionCapturada { get => _kgDeshidratacionCapturada; private set => SetProperty(ref _kgDeshidratacionCapturada, value); }
    public decimal KgExportacionEstimada { get => _kgExportacionEstimada; private set => SetProperty(ref _kgExportacionEstimada, value); }
    public decimal RendimientoPorcentaje { get => _rendimientoPorcentaje; private set => SetProperty(ref _rendimientoPorcentaje, value); }
    public decimal DeshidratacionEstimadaKg { get => _deshidratacionEstimadaKg; private set => SetProperty(ref _deshidratacionEstimadaKg, value); }
    public decimal DeshidratacionEstimadaPct { get => _deshidratacionEstimadaPct; private set => SetProperty(ref _deshidratacionEstimadaPct, value); }
    public int TarimasTotal { get => _tarimasTotal; private set => SetProperty(ref _tarimasTotal, value); }
    public int CajasTotal { get => _cajasTotal; private set => SetProperty(ref _cajasTotal, value); }
    public decimal KgPromedioCaja { get => _kgPromedioCaja; private set => SetProperty(ref _kgPromedioCaja, value); }

    public string Estado { get => _estado; private set => SetProperty(ref _estado, value); }

    public bool BaseDisponible
    {
        get => _baseDisponible;
        private set
        {
            if (SetProperty(ref _baseDisponible, value))
            {
                OnPropertyChanged(nameof(MostrarAvisoBase));
                ConsultarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool MostrarAvisoBase => !BaseDisponible;

    public string TituloPeriodo
    {
        get
        {
            string periodo;
            if (EsFiltroPorFecha)
            {
                // A one-day range shows a single date; otherwise it shows "desde - hasta".
                periodo = FechaDesde.Date == FechaHasta.Date
                    ? FechaDesde.ToString("dd/MM/yyyy")
                    : $"{FechaDesde:dd/MM/yyyy} - {FechaHasta:dd/MM/yyyy}";
            }
            else
            {
                // In week mode the year is prefixed below, and week 7 renders as "Semana 07".
                periodo = SemanaSeleccionada?.Semana is int semana
                    ? $"Semana {semana:00}"
                    : "Todas las semanas";
            }

            var mango = string.IsNullOrWhiteSpace(TipoMangoSeleccionado?.Nombre) ? "Todos los mangos" : TipoMangoSeleccionado!.Nombre;

            return EsFiltroPorFecha
                ? $"{periodo} | {mango}"
                : $"{AnioSeleccionado} | {periodo} | {mango}";
        }
    }

    public RelayCommand ConsultarCommand { get; }

    public async Task ActualizarOrigenAsync(
        IReportesRepository? repo,
        bool baseDisponible,
        string? ultimoErrorBase)
    {
        _repo = repo;
        _ultimoErrorBase = ultimoErrorBase;
        // The flag alone isn't enough: a true flag with a null repository still counts as
        // unavailable.
        BaseDisponible = baseDisponible && repo is not null;

        if (!BaseDisponible)
        {
            LimpiarResumen();
            Estado = string.IsNullOrWhiteSpace(_ultimoErrorBase)
                ? "La base de datos no está disponible."
                : $"La base de datos no está disponible: {_ultimoErrorBase}";
            return;
        }

        // Filters load first so the query runs with the re-selected year, week and mango.
        await CargarFiltrosAsync();
        await ConsultarAsync();
    }

    private bool PuedeConsultar()
    {
        if (!BaseDisponible || _repo is null)
        {
            return false;
        }

        // Dates are compared without their time, so a same-day range is valid; in week mode only a
        // positive year is required.
        if (EsFiltroPorFecha)
        {
            return FechaDesde.Date <= FechaHasta.Date;
        }

        return AnioSeleccionado > 0;
    }

    private async Task CargarFiltrosAsync()
    {
        if (_repo is null)
        {
            return;
        }

        // Both queries start before either is awaited, so they run concurrently. A failure in
        // either propagates to the caller, since nothing here catches it.
        var aniosTask = _repo.ObtenerAniosConDatosAsync();
        var mangosTask = _repo.ObtenerTiposMangoAsync();

        await Task.WhenAll(aniosTask, mangosTask);

        // Selections are captured before the collections are cleared so they can be restored
        // afterwards.
        var anioActual = AnioSeleccionado;
        var semanaActual = SemanaSeleccionada?.Semana;
        var modoFechaActual = SemanaSeleccionada?.EsFiltroPorFecha == true;
        var mangoActual = TipoMangoSeleccionado?.Nombre ?? "";

        AniosDisponibles.Clear();
        foreach (var anio in await aniosTask)
        {
            AniosDisponibles.Add(anio);
        }

        // If the repository returns no years, AnioSeleccionado keeps its current value; otherwise
        // it keeps the old year if it is listed, else takes the first one returned.
        if (AniosDisponibles.Count > 0)
        {
            AnioSeleccionado = AniosDisponibles.Contains(anioActual)
                ? anioActual
                : AniosDisponibles[0];
        }

        Semanas.Clear();
        Semanas.Add(new SemanaOption { Semana = null, Etiqueta = "Todas las semanas" });
        Semanas.Add(new SemanaOption { Semana = null, Etiqueta = "Fecha", EsFiltroPorFecha = true });
        // The week list is always 1 to 53, whatever the selected year.
        for (var semana = 1; semana <= 53; semana++)
        {
            Semanas.Add(new SemanaOption { Semana = semana, Etiqueta = $"Semana {semana:00}" });
        }

        // Matches on both mode and week number, so a previous "Semana 12" maps to the new Semana
        // 12 entry, and a previous "Fecha" maps to the date option (both have a null Semana).
        SemanaSeleccionada = Semanas.FirstOrDefault(x => x.EsFiltroPorFecha == modoFechaActual && x.Semana == semanaActual)
                             ?? (modoFechaActual
                                 ? Semanas.First(x => x.EsFiltroPorFecha)
                                 : Semanas[0]);

        TiposMango.Clear();
        foreach (var mango in await mangosTask)
        {
            TiposMango.Add(mango);
        }

        // An empty result still gets the blank all-types entry, so TiposMango[0] below always
        // exists.
        if (TiposMango.Count == 0)
        {
            TiposMango.Add(new TipoMangoFiltroDto { Nombre = "" });
        }

        // The previous mango is found by name ignoring case, falling back to the first entry.
        TipoMangoSeleccionado = TiposMango.FirstOrDefault(x => string.Equals(x.Nombre, mangoActual, StringComparison.OrdinalIgnoreCase))
                                ?? TiposMango[0];

        // Raised unconditionally, so the title and date-mode state refresh even if none of the
        // setters above reported a change.
        OnPropertyChanged(nameof(TituloPeriodo));
        OnPropertyChanged(nameof(EsFiltroPorFecha));
    }

    private async Task ConsultarAsync()
    {
        if (_repo is null || !BaseDisponible)
        {
            return;
        }

        Estado = "Consultando dashboard...";

        try
        {
            // The year is always sent. In date mode the week goes as null and the range is
            // supplied; in week mode both dates go as null.
            var resumen = await _repo.ObtenerResumenDashboardAsync(
                AnioSeleccionado,
                EsFiltroPorFecha ? null : SemanaSeleccionada?.Semana,
                TipoMangoSeleccionado?.Nombre,
                EsFiltroPorFecha ? FechaDesde : null,
                EsFiltroPorFecha ? FechaHasta : null);

            TotalLotes = resumen.TotalLotes;
            KgRecibidos = resumen.KgReciba;
            // The rezaga total shown comes from the summary's KgSalidas value.
            KgRezagaTotal = resumen.KgSalidas;
            KgRezagaEmbarcada = resumen.KgRezagaEmbarcada;
            KgDeshidratacionCapturada = resumen.KgDeshidratacionCapturada;
            KgExportacionEstimada = resumen.KgExportacionEstimada;
            RendimientoPorcentaje = resumen.RendimientoGlobal;
            DeshidratacionEstimadaKg = resumen.KgDeshidratacion;
            DeshidratacionEstimadaPct = resumen.DeshidratacionPct;
            TarimasTotal = resumen.TarimasTotal;
            CajasTotal = resumen.CajasTotal;
            KgPromedioCaja = resumen.KgPromCaja;
            // The message uses the title at completion time, so it names the filters the query
            // actually ran with.
            Estado = $"Dashboard actualizado para {TituloPeriodo}.";
        }
        catch (Exception ex)
        {
            // A failed query zeroes the figures so no numbers from an earlier query sit next to
            // the error message.
            LimpiarResumen();
            Estado = $"No fue posible cargar el dashboard: {ex.Message}";
        }
    }

    /// <summary>
    /// Called both when the database is unavailable and when a query fails, and resets every
    /// summary figure to zero.
    /// </summary>
    private void LimpiarResumen()
    {
        TotalLotes = 0;
        KgRecibidos = 0m;
        KgRezagaTotal = 0m;
        KgRezagaEmbarcada = 0m;
        KgDeshidratacionCapturada = 0m;
        KgExportacionEstimada = 0m;
        RendimientoPorcentaje = 0m;
        DeshidratacionEstimadaKg = 0m;
        DeshidratacionEstimadaPct = 0m;
        TarimasTotal = 0;
        CajasTotal = 0;
        KgPromedioCaja = 0m;
    }
}
