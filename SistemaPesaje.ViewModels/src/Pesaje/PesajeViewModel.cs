/*
 * Runs a weighing capture screen in which the operator picks a supplier, a mango type, a pallet
 * base weight and one or two box types with counts. Live scale readings flow through
 * SetPesoDesdeBascula into RecalcularTaraYNeto, which derives the tare and net weight that gate
 * AgregarCommand. Each Agregar adds one pallet row to Intermedia and writes it as a draft through
 * IPesajeService, keyed by lot, station and pallet. Guardar turns every row into lot details,
 * saves them, clears the drafts, reads box stock before and after the save, and raises
 * TicketGenerado. RecuperarPendiente rebuilds rows from the station's last draft, and removal or
 * replacement logs a cause and decides the next pallet name through _palletPendienteReemplazo.
 */
using System.Collections.ObjectModel;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.ViewModels.Base;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.Domain.Services;

namespace SistemaPesaje.ViewModels.Pesaje;

/// <summary>
/// Intermedia holds the rows of the current lot that are not saved yet. AgregarAsync and
/// RecuperarPendienteAsync keep pallet names unique within it, compared case-insensitively.
/// </summary>
public sealed class PesajeViewModel : ViewModelBase
{
    private readonly IPesajeService _pesajeService;
    private readonly IProveedorRepository _proveedorRepo;
    private readonly ITaraRepository _taraRepo;
    private readonly ICajaRepository _cajaRepo;
    private readonly ITipoMangoRepository _tipoMangoRepo;
    /// <summary>
    /// Passed with every draft, lot save and audit log call. RecuperarPendienteAsync asks for the
    /// last draft by this id.
    /// </summary>
    private readonly int _estacionId;
    /// <summary>
    /// Checked first by both PuedeAgregar and PuedeGuardar. A null argument becomes a gate that
    /// always returns true.
    /// </summary>
    private readonly Func<bool> _puedeCapturar;
    /// <summary>
    /// Prefix handed to ObtenerSiguienteLoteAsync. ActualizarConfiguracionAsync can replace it, and
    /// null is stored as "".
    /// </summary>
    private string _prefijoLote;
    /// <summary>
    /// Pallet name freed by PrepararReemplazoAsync. While it is set, ActualizarPalletSiguiente puts
    /// it in Pallet, and AgregarAsync lets that name overwrite existing rows. It is cleared after
    /// the draft for that pallet is written, and also by NuevoLoteAsync, RecuperarPendienteAsync
    /// and a plain deletion.
    /// </summary>
    private string? _palletPendienteReemplazo;

    /// <summary>
    /// Carries user-facing messages, including the text of exceptions caught in the async command
    /// handlers.
    /// </summary>
    public event Action<string>? Notificar;
    /// <summary>
    /// Raised once per successful GuardarAsync, before the screen resets for a new lot.
    /// </summary>
    public event Action<PesajeTicketDto>? TicketGenerado;
    /// <summary>
    /// Carries only the trimmed lot number. Any reprint work is done by the subscriber.
    /// </summary>
    public event Action<string>? ReimpresionSolicitada;

    public ObservableCollection<Proveedor> Proveedores { get; } = new();
    public ObservableCollection<PesajeItemVm> Intermedia { get; } = new();
    public ObservableCollection<TarimaOption> TiposTarima { get; } = new();
    public ObservableCollection<CajaCatalogo> TiposCaja { get; } = new();
    public ObservableCollection<string> TiposMango { get; } = new();

    /// <summary>
    /// The pallet base weight is part of the tare, so a new selection recalculates tare and net.
    /// </summary>
    private TarimaOption? _tarimaSeleccionada;
    public TarimaOption? TarimaSeleccionada
    {
        get => _tarimaSeleccionada;
        set
        {
            if (SetProperty(ref _tarimaSeleccionada, value))
            {
                RecalcularTaraYNeto();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private CajaCatalogo? _cajaSeleccionada;
    public CajaCatalogo? CajaSeleccionada
    {
        get => _cajaSeleccionada;
        set
        {
            if (SetProperty(ref _cajaSeleccionada, value))
            {
                RecalcularTaraYNeto();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Counted into the tare only while CajaMixta is true.
    /// </summary>
    private CajaCatalogo? _cajaMixtaSeleccionada;
    public CajaCatalogo? CajaMixtaSeleccionada
    {
        get => _cajaMixtaSeleccionada;
        set
        {
            if (SetProperty(ref _cajaMixtaSeleccionada, value))
            {
                RecalcularTaraYNeto();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _cajaMixta;
    public bool CajaMixta
    {
        get => _cajaMixta;
        set
        {
            // CajaUnica is derived from this flag and has no setter notification of its own, so
            // its change is raised here.
            if (!SetProperty(ref _cajaMixta, value))
                return;

            OnPropertyChanged(nameof(CajaUnica));
            RecalcularTaraYNeto();
            AgregarCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Inverse of CajaMixta. The guard skips assignments that would not change anything, and a real
    /// change goes through CajaMixta's setter so all notifications come from one place.
    /// </summary>
    public bool CajaUnica
    {
        get => !CajaMixta;
        set
        {
            if (value == !CajaMixta)
                return;

            CajaMixta = !value;
        }
    }

    private string? _tipoMangoSeleccionado;
    public string? TipoMangoSeleccionado
    {
        get => _tipoMangoSeleccionado;
        set
        {
            if (SetProperty(ref _tipoMangoSeleccionado, value))
            {
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Negative counts are stored as typed. RecalcularTaraYNeto treats them as zero, and
    /// AgregarCajaCapturada drops them.
    /// </summary>
    private int _cajasRecibidas;
    public int CajasRecibidas
    {
        get => _cajasRecibidas;
        set
        {
            if (SetProperty(ref _cajasRecibidas, value))
            {
                RecalcularTaraYNeto();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private int _cajasMixtasRecibidas;
    public int CajasMixtasRecibidas
    {
        get => _cajasMixtasRecibidas;
        set
        {
            if (SetProperty(ref _cajasMixtasRecibidas, value))
            {
                RecalcularTaraYNeto();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _buscarCodigoProveedor = "";

    /// <summary>
    /// Holds the typed code only. The lookup runs in BuscarProveedor, and this value is overwritten
    /// whenever a supplier is selected.
    /// </summary>
    public string BuscarCodigoProveedor
    {
        get => _buscarCodigoProveedor;
        set
        {
            _ = SetProperty(ref _buscarCodigoProveedor, value);
        }
    }

    private Proveedor? _proveedorSeleccionado;
    public Proveedor? ProveedorSeleccionado
    {
        get => _proveedorSeleccionado;
        set
        {
            if (SetProperty(ref _proveedorSeleccionado, value))
            {
                if (value != null) BuscarCodigoProveedor = value.CodigoProveedor;
                // Not awaited. TiposCaja and both box selections are rebuilt when the repository
                // call completes.
                _ = CargarCajasParaProveedorAsync(value?.CodigoProveedor);
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _lote = "";
    public string Lote
    {
        get => _lote;
        set
        {
            if (SetProperty(ref _lote, value))
            {
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _loteAutomatico;
    public bool LoteAutomatico
    {
        get => _loteAutomatico;
        set
        {
            if (!SetProperty(ref _loteAutomatico, value))
                return;

            OnPropertyChanged(nameof(LoteManual));
            OnPropertyChanged(nameof(LoteEsEditable));
            AgregarCommand.RaiseCanExecuteChanged();
            GuardarCommand.RaiseCanExecuteChanged();

            // Once rows exist, switching mode leaves Lote as it is, so the captured rows keep
            // their lot number. With no rows, automatic mode asks for a new number and manual mode
            // blanks the field.
            if (Intermedia.Any())
                return;

            if (_loteAutomatico)
            {
                _ = GenerarLoteAutomaticoAsync();
            }
            else
            {
                Lote = "";
            }
        }
    }

    public bool LoteManual
    {
        get => !LoteAutomatico;
        set
        {
            if (value == !LoteAutomatico)
                return;

            LoteAutomatico = !value;
        }
    }

    public bool LoteEsEditable => !LoteAutomatico;

    /// <summary>
    /// Starts at "P1" and is reset to it by NuevoLoteAsync. AgregarAsync trims whatever the
    /// operator types.
    /// </summary>
    private string _pallet = "P1";
    public string Pallet
    {
        get => _pallet;
        set => SetProperty(ref _pallet, value);
    }

    /// <summary>
    /// Derived from a field rather than a property, so ActualizarPalletSiguiente and NuevoLoteAsync
    /// raise its change by hand.
    /// </summary>
    public bool TieneReemplazoPendiente => !string.IsNullOrWhiteSpace(_palletPendienteReemplazo);

    public string EstadoPalletTexto => TieneReemplazoPendiente
        ? $"Reemplazo pendiente para {Pallet}. La siguiente pesada ocupará ese pallet."
        : "La siguiente captura continuará con el consecutivo normal.";

    private decimal _pesoBrutoEnVivo = 0m;
    /// <summary>
    /// The setter is private, so only SetPesoDesdeBascula and NuevoLoteAsync write the gross
    /// weight.
    /// </summary>
    public decimal PesoBrutoEnVivo
    {
        get => _pesoBrutoEnVivo;
        private set
        {
            if (SetProperty(ref _pesoBrutoEnVivo, value))
                RecalcularTaraYNeto();
        }
    }

    private decimal _taraKg = 0m;
    /// <summary>
    /// Written only by RecalcularTaraYNeto.
    /// </summary>
    public decimal TaraKg
    {
        get => _taraKg;
        private set => SetProperty(ref _taraKg, value);
    }

    /// <summary>
    /// Never below zero, because RecalcularTaraYNeto clamps it. PuedeAgregar requires it to be
    /// above zero.
    /// </summary>
    private decimal _pesoNeto = 0m;
    public decimal PesoNeto
    {
        get => _pesoNeto;
        private set
        {
            if (SetProperty(ref _pesoNeto, value))
                AgregarCommand.RaiseCanExecuteChanged();
        }
    }

    private string _reimprimirLote = "";
    public string ReimprimirLote
    {
        get => _reimprimirLote;
        set
        {
            if (SetProperty(ref _reimprimirLote, value))
                ReimprimirCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand NuevoLoteCommand { get; }
    public RelayCommand AgregarCommand { get; }
    public RelayCommand GuardarCommand { get; }
    public RelayCommand BuscarProveedorCommand { get; }
    public RelayCommand RecuperarPendienteCommand { get; }

    public RelayCommand ReimprimirCommand { get; }

    public PesajeViewModel(IPesajeService pesajeService, IProveedorRepository proveedorRepo, ITaraRepository taraRepo, ICajaRepository cajaRepo, ITipoMangoRepository tipoMangoRepo, int estacionId, string prefijoLote, Func<bool>? puedeCapturar = null)
    {
        _pesajeService = pesajeService;
        _proveedorRepo = proveedorRepo;
        _taraRepo = taraRepo;
        _cajaRepo = cajaRepo;
        _tipoMangoRepo = tipoMangoRepo;
        _estacionId = estacionId;
        _puedeCapturar = puedeCapturar ?? (() => true);
        _prefijoLote = prefijoLote ?? "";

        // The commands are built before any property is assigned, because the property setters
        // call RaiseCanExecuteChanged on them and would dereference null otherwise.
        NuevoLoteCommand = new RelayCommand(async () => await NuevoLoteAsync());
        AgregarCommand = new RelayCommand(async () => await AgregarAsync(), PuedeAgregar);
        GuardarCommand = new RelayCommand(async () => await GuardarAsync(), PuedeGuardar);
        BuscarProveedorCommand = new RelayCommand(BuscarProveedor);
        RecuperarPendienteCommand = new RelayCommand(async () => await RecuperarPendienteAsync());
        ReimprimirCommand = new RelayCommand(Reimprimir, () => !string.IsNullOrWhiteSpace(ReimprimirLote));

        CajasRecibidas = 0;

        // These three loads start without being awaited and each runs until its first await. Each
        // one restores the current selection when it finishes, so the order in which they complete
        // does not matter for the selections.
        _ = CargarProveedoresAsync();
        _ = CargarTarasAsync();
        _ = NuevoLoteAsync();
    }

    /// <summary>
    /// Entry point for scale readings. The PesoBrutoEnVivo setter recalculates tare and net.
    /// </summary>
    public void SetPesoDesdeBascula(decimal w) => PesoBrutoEnVivo = w;

    public Task<List<CausaBorradoDto>> ObtenerCausasAsync()
        => _pesajeService.ObtenerCausasBorradoAsync();

    /// <summary>
    /// Tare is the pallet base weight plus each box count times its unit weight. Example: base
    /// 13.50, 20 boxes at 1.2 (24) and, in mixed mode, 5 boxes at 2.0 (10), gives 47.50. A gross
    /// weight of 500 then yields a net of 452.50, and a gross of 40 yields -7.50, which is clamped
    /// to 0.
    /// </summary>
    private void RecalcularTaraYNeto()
    {
        var tara = TarimaSeleccionada?.Kg ?? 0m;
        var pesoCaja = CajaSeleccionada?.PesoKg ?? 0m;
        // With CajaMixta off, the mixed box weight is ignored even if CajasMixtasRecibidas still
        // holds a count.
        var pesoCajaMixta = CajaMixta ? (CajaMixtaSeleccionada?.PesoKg ?? 0m) : 0m;
        var taraCajas = Math.Max(0, CajasRecibidas) * pesoCaja;
        var taraCajasMixtas = Math.Max(0, CajasMixtasRecibidas) * pesoCajaMixta;

        TaraKg = tara + taraCajas + taraCajasMixtas;

        var neto = PesoBrutoEnVivo - TaraKg;
        PesoNeto = neto < 0 ? 0 : neto;
    }

    /// <summary>
    /// Keeps the previous supplier when its code is still present, compared case-insensitively, and
    /// otherwise falls back to the first supplier by name. The list is cleared before the await, so
    /// it stays empty if the repository throws.
    /// </summary>
    public async Task CargarProveedoresAsync()
    {
        try
        {
            var proveedorActual = ProveedorSeleccionado?.CodigoProveedor;
            Proveedores.Clear();
            var lista = await _proveedorRepo.ObtenerTodosAsync();
            foreach (var p in lista.OrderBy(x => x.NombreCompleto))
                Proveedores.Add(p);

            // Assigning here triggers the supplier setter, which reloads the box catalog.
            ProveedorSeleccionado = Proveedores.FirstOrDefault(x =>
                string.Equals(x.CodigoProveedor, proveedorActual, StringComparison.OrdinalIgnoreCase))
                ?? Proveedores.FirstOrDefault();

            AgregarCommand.RaiseCanExecuteChanged();
            GuardarCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke($"No fue posible cargar los proveedores: {ex.Message}");
        }
    }

    /// <summary>
    /// Resets the capture for a new lot: rows, pending replacement, pallet name, counts, mixed mode
    /// and gross weight.
    /// </summary>
    private async Task NuevoLoteAsync()
    {
        Intermedia.Clear();
        _palletPendienteReemplazo = null;
        Pallet = "P1";
        OnPropertyChanged(nameof(TieneReemplazoPendiente));
        OnPropertyChanged(nameof(EstadoPalletTexto));
        CajasRecibidas = 0;
        CajasMixtasRecibidas = 0;
        CajaMixta = false;
        PesoBrutoEnVivo = 0;
        // This explicit call covers the case where none of the resets above changed a value and so
        // no setter recalculated.
        RecalcularTaraYNeto();

        // Automatic mode asks the service for the next number using _prefijoLote. Manual mode
        // leaves the field blank for the operator.
        if (LoteAutomatico)
            await GenerarLoteAutomaticoAsync();
        else
            Lote = "";

        GuardarCommand.RaiseCanExecuteChanged();
        AgregarCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The current selections are captured before any await so they can be restored after the lists
    /// are rebuilt. Both repository reads finish before any list is cleared, so a failure in either
    /// one leaves the existing lists in place for the catch block.
    /// </summary>
    public async Task CargarTarasAsync()
    {
        var tarimaActual = TarimaSeleccionada?.Nombre;
        var cajaActualId = CajaSeleccionada?.CajaId;
        var tipoMangoActual = TipoMangoSeleccionado;
        try
        {
            var tarimas = await _taraRepo.ObtenerActivasPorTipoAsync("Tarima");
            var tiposMango = await _tipoMangoRepo.ObtenerActivosAsync();

            TiposTarima.Clear();
            foreach (var t in tarimas)
                TiposTarima.Add(new TarimaOption { Nombre = t.Descripcion, Kg = t.PesoKg });

            TiposMango.Clear();
            foreach (var tipo in tiposMango)
                TiposMango.Add(tipo.Nombre);

            // Fallback entry used when the repository returns no active pallet bases.
            if (TiposTarima.Count == 0)
                TiposTarima.Add(new TarimaOption { Nombre = "Tarima 1 (13.50 kg)", Kg = 13.50m });

            // Matches by Nombre with ordinal, case-sensitive equality, and otherwise takes the
            // first entry.
            TarimaSeleccionada = TiposTarima.FirstOrDefault(x => x.Nombre == tarimaActual) ?? TiposTarima.FirstOrDefault();

            AsegurarTipoMangoSeleccionado(tipoMangoActual);

            await CargarCajasParaProveedorAsync(ProveedorSeleccionado?.CodigoProveedor, cajaActualId);
            RecalcularTaraYNeto();
        }
        catch (Exception ex)
        {
            // The catch applies the same fallbacks and reselection as the normal path. It also
            // adds "Sin especificar" when no mango types are loaded, so a selection can still be
            // made.
            if (TiposTarima.Count == 0)
                TiposTarima.Add(new TarimaOption { Nombre = "Tarima 1 (13.50 kg)", Kg = 13.50m });
            if (TiposMango.Count == 0)
                TiposMango.Add("Sin especificar");

            TarimaSeleccionada = TiposTarima.FirstOrDefault(x => x.Nombre == tarimaActual) ?? TiposTarima.FirstOrDefault();
            AsegurarTipoMangoSeleccionado(tipoMangoActual);
            await CargarCajasParaProveedorAsync(ProveedorSeleccionado?.CodigoProveedor, cajaActualId);
            RecalcularTaraYNeto();

            Notificar?.Invoke($"No fue posible cargar los catalogos de captura: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads every active box, sorted by name and then by size. The main box is chosen as the
    /// preferred id, then the current id, then the first entry.
    /// </summary>
    private async Task CargarCajasParaProveedorAsync(string? codigoProveedor, int? cajaPreferidaId = null)
    {
        var cajaActualId = cajaPreferidaId ?? CajaSeleccionada?.CajaId;
        var cajaMixtaActualId = CajaMixtaSeleccionada?.CajaId;
        var cajasDisponibles = (await _cajaRepo.ObtenerActivasAsync())
            .OrderBy(x => x.Nombre)
            .ThenBy(x => x.TamanoKg)
            .ToList();

        TiposCaja.Clear();
        foreach (var c in cajasDisponibles)
            TiposCaja.Add(c);

        CajaSeleccionada = TiposCaja.FirstOrDefault(x => x.CajaId == cajaActualId) ?? TiposCaja.FirstOrDefault();
        // The mixed box keeps its previous id, or else takes the first box that differs from the
        // main one, or else the first entry. Example: catalog {A id 1, B id 2}, main A, no
        // previous mixed box, gives B. With a single box type both selections are equal, which
        // AgregarAsync rejects in mixed mode.
        CajaMixtaSeleccionada = TiposCaja.FirstOrDefault(x => x.CajaId == cajaMixtaActualId)
                                ?? TiposCaja.FirstOrDefault(x => x.CajaId != CajaSeleccionada?.CajaId)
                                ?? TiposCaja.FirstOrDefault();
    }

    /// <summary>
    /// The new prefix regenerates the lot only in automatic mode with no rows. Otherwise the
    /// current lot stays and the prefix applies at the next generation.
    /// </summary>
    public async Task ActualizarConfiguracionAsync(string prefijoLote)
    {
        _prefijoLote = prefijoLote ?? "";

        if (LoteAutomatico && !Intermedia.Any())
            await GenerarLoteAutomaticoAsync();
    }

    /// <summary>
    /// On failure Lote becomes empty, which keeps both Agregar and Guardar disabled through their
    /// blank-lot checks.
    /// </summary>
    private async Task GenerarLoteAutomaticoAsync()
    {
        try
        {
            Lote = await _pesajeService.ObtenerSiguienteLoteAsync(_prefijoLote);
        }
        catch (Exception ex)
        {
            Lote = "";
            Notificar?.Invoke($"No fue posible generar el lote automatico: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns zero, one or two entries. The main box is always considered, and the mixed box only
    /// while CajaMixta is true. PuedeAgregar calls this, so Agregar is enabled only when at least
    /// one box has a positive count.
    /// </summary>
    private List<PesajeItemCajaVm> ObtenerCajasCapturadas()
    {
        var cajas = new List<PesajeItemCajaVm>();
        AgregarCajaCapturada(cajas, CajaSeleccionada, CajasRecibidas);

        if (CajaMixta)
            AgregarCajaCapturada(cajas, CajaMixtaSeleccionada, CajasMixtasRecibidas);

        return cajas;
    }

    private static void AgregarCajaCapturada(List<PesajeItemCajaVm> cajas, CajaCatalogo? caja, int cantidad)
    {
        // Skips a missing box, a non-positive id or a non-positive count.
        if (caja == null || caja.CajaId <= 0 || cantidad <= 0)
            return;

        cajas.Add(new PesajeItemCajaVm
        {
            CajaId = caja.CajaId,
            CajaDescripcion = caja.Descripcion,
            Cantidad = cantidad
        });
    }

    /// <summary>
    /// Example: two entries give "Caja A x20; Caja B x5".
    /// </summary>
    private static string ConstruirDescripcionCajas(IEnumerable<PesajeItemCajaVm> cajas)
        => string.Join("; ", cajas.Select(x => $"{x.CajaDescripcion} x{x.Cantidad}"));

    /// <summary>
    /// Merges entries that share a box id, summing their counts and keeping the first description.
    /// Example: [(3,10),(3,5),(4,0)] becomes [(3,15)].
    /// </summary>
    private static List<PesajeDetalleCaja> NormalizarCajasDetalle(PesajeDetalle detalle)
    {
        var cajas = detalle.CajasDetalle
            .Where(x => x.CajaId > 0 && x.Cantidad > 0)
            .GroupBy(x => x.CajaId)
            .Select(x => new PesajeDetalleCaja
            {
                CajaId = x.Key,
                CajaDescripcion = x.FirstOrDefault()?.CajaDescripcion ?? "",
                Cantidad = x.Sum(y => Math.Max(0, y.Cantidad))
            })
            .ToList();

        // Details without a per-box breakdown fall back to their single CajaId and Cajas fields.
        if (cajas.Count == 0 && detalle.CajaId > 0 && detalle.Cajas > 0)
        {
            cajas.Add(new PesajeDetalleCaja
            {
                CajaId = detalle.CajaId,
                Cantidad = detalle.Cajas
            });
        }

        return cajas;
    }

    /// <summary>
    /// The lot must be 20 characters or fewer after trimming. Pallet uniqueness is not checked
    /// here; AgregarAsync checks it.
    /// </summary>
    private bool PuedeAgregar() =>
        _puedeCapturar()
        && ProveedorSeleccionado != null
        && !string.IsNullOrWhiteSpace(TipoMangoSeleccionado)
        && !string.IsNullOrWhiteSpace(Lote)
        && Lote.Trim().Length <= 20
        && PesoNeto > 0
        && ObtenerCajasCapturadas().Any();

    private async Task AgregarAsync()
    {
        try
        {
            var lote = Lote.Trim();
            var pallet = Pallet.Trim();
            var tarimaKg = TarimaSeleccionada?.Kg ?? 0m;
            // A replacement applies only when the pending name equals the typed pallet, compared
            // case-insensitively.
            var reemplazaPallet = string.Equals(_palletPendienteReemplazo, pallet, StringComparison.OrdinalIgnoreCase);
            var existentes = Intermedia.Where(x => string.Equals(x.Pallet, pallet, StringComparison.OrdinalIgnoreCase)).ToList();
            if (existentes.Count > 0 && !reemplazaPallet)
            {
                Notificar?.Invoke($"El pallet {pallet} ya existe en la captura. Usa reemplazar o continúa con el siguiente pallet.");
                return;
            }

            // Existing rows for the pallet are removed from memory and from the draft before the
            // new row is built.
            if (existentes.Count > 0)
            {
                foreach (var existente in existentes)
                    Intermedia.Remove(existente);

                await _pesajeService.BorrarBorradorDetalleAsync(lote, _estacionId, pallet);
            }

            // Read again after the await, since the fields may have changed while the draft
            // deletion ran.
            var cajasCapturadas = ObtenerCajasCapturadas();
            if (cajasCapturadas.Count == 0)
            {
                Notificar?.Invoke("Captura al menos un tipo de caja con cantidad mayor a cero.");
                return;
            }

            // Mixed mode needs both entries, which means each box type must have a positive count.
            if (CajaMixta && cajasCapturadas.Count < 2)
            {
                Notificar?.Invoke("En caja mixta captura cantidad para los dos tipos de caja.");
                return;
            }

            // Example: main box A x20 and mixed box A x5 produce two entries with one id, which is
            // rejected.
            if (CajaMixta && cajasCapturadas.Select(x => x.CajaId).Distinct().Count() != cajasCapturadas.Count)
            {
                Notificar?.Invoke("En caja mixta selecciona dos tipos de caja diferentes.");
                return;
            }

            // CajaId is the first captured entry, which is the main box when it has a count. Cajas
            // is the total, so 20 + 5 gives 25.
            var item = new PesajeItemVm
            {
                Lote = lote,
                Pallet = pallet,
                PesoKg = PesoNeto,
                CajaId = cajasCapturadas.First().CajaId,
                CajaDescripcion = ConstruirDescripcionCajas(cajasCapturadas),
                Cajas = cajasCapturadas.Sum(x => x.Cantidad),
                TaraKg = TaraKg,
                PesoBrutoKg = PesoBrutoEnVivo,
                TarimaKg = tarimaKg,
                Observaciones = "",
                CajasDetalle = cajasCapturadas
            };

            // Added to memory before the draft is written. If the draft write throws, the row
            // remains on screen but not in storage, the fields below are not reset, and the catch
            // shows the error.
            Intermedia.Add(item);

            // PuedeAgregar required a supplier before the command ran. The box list is copied into
            // new PesajeDetalleCaja objects for the service.
            await _pesajeService.GuardarBorradorAsync(
                lote,
                ProveedorSeleccionado!.CodigoProveedor,
                TipoMangoSeleccionado ?? "",
                _estacionId,
                item.Pallet,
                item.PesoKg,
                item.TaraKg,
                item.PesoBrutoKg,
                item.Cajas,
                item.TarimaKg,
                item.CajaId,
                item.CajasDetalle.Select(x => new PesajeDetalleCaja
                {
                    CajaId = x.CajaId,
                    CajaDescripcion = x.CajaDescripcion,
                    Cantidad = x.Cantidad
                }));

            // The pending replacement is cleared only after the draft write has succeeded.
            if (string.Equals(_palletPendienteReemplazo, item.Pallet, StringComparison.OrdinalIgnoreCase))
                _palletPendienteReemplazo = null;

            // The counts reset to zero for the next pallet, while the box types, pallet base,
            // supplier and lot carry over.
            ActualizarPalletSiguiente();
            CajasRecibidas = 0;
            CajasMixtasRecibidas = 0;
            RecalcularTaraYNeto();
            GuardarCommand.RaiseCanExecuteChanged();
            AgregarCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Uses the same gates as PuedeAgregar, without the weight and box checks, and requires at
    /// least one row.
    /// </summary>
    private bool PuedeGuardar() =>
        _puedeCapturar()
        && ProveedorSeleccionado != null
        && !string.IsNullOrWhiteSpace(TipoMangoSeleccionado)
        && !string.IsNullOrWhiteSpace(Lote)
        && Lote.Trim().Length <= 20
        && Intermedia.Any();

    /// <summary>
    /// Steps run in this order: build details, group boxes, read stock before saving, save the lot,
    /// delete the drafts, total the rows, read stock again, then build the ticket, raise the event
    /// and start a new lot. An exception skips the remaining steps, is shown through Notificar, and
    /// leaves the rows in Intermedia.
    /// </summary>
    private async Task GuardarAsync()
    {
        if (ProveedorSeleccionado == null) return;

        try
        {
            var lote = Lote.Trim();
            var detalles = Intermedia.Select(x => new PesajeDetalle
            {
                Pallet = x.Pallet,
                PesoKg = x.PesoKg,
                Observaciones = "",
                CajaId = x.CajaId,
                Cajas = x.Cajas,
                TaraKg = x.TaraKg,
                PesoBrutoKg = x.PesoBrutoKg,
                TarimaKg = x.TarimaKg,
                CajasDetalle = x.CajasDetalle.Select(c => new PesajeDetalleCaja
                {
                    CajaId = c.CajaId,
                    CajaDescripcion = c.CajaDescripcion,
                    Cantidad = c.Cantidad
                }).ToList()
            }).ToList();

            // Groups boxes across all pallets by id. Example: P1 with A x20, and P2 with A x15
            // plus B x5, gives A:35 and B:5.
            var gruposCajas = detalles
                .SelectMany(NormalizarCajasDetalle)
                .Where(x => x.CajaId > 0 && x.Cantidad > 0)
                .GroupBy(x => x.CajaId)
                .ToList();

            var inventarioInicialCajas = new Dictionary<int, int>();
            foreach (var grupo in gruposCajas)
            {
                var resumenStock = await _cajaRepo.ObtenerResumenStockAsync(
                    ProveedorSeleccionado!.CodigoProveedor,
                    grupo.Key);
                // Read before the save, so the ticket can show the pending count as it was before
                // this lot. Negative values are clamped to zero.
                inventarioInicialCajas[grupo.Key] = Math.Max(0, resumenStock.PendienteConProveedor);
            }

            // Guarda lote + caja + detalle
            await _pesajeService.GuardarLoteAsync(
                lote,
                ProveedorSeleccionado.CodigoProveedor,
                TipoMangoSeleccionado ?? "",
                _estacionId,
                detalles);

            // Limpia borrador de esta lote/estación
            // Rows captured before the lot number was edited by hand keep their draft under the
            // number they were captured with, so those drafts are cleared as well.
            foreach (var loteBorrador in Intermedia.Select(x => x.Lote).Append(lote).Distinct())
                await _pesajeService.BorrarBorradorAsync(loteBorrador, _estacionId);

            // Totals come from the rows themselves, which hold the same values as the detalles
            // list.
            var kgNetos = Intermedia.Sum(x => x.PesoKg);
            var taraTotal = Intermedia.Sum(x => x.TaraKg);
            var cajasTotal = Intermedia.Sum(x => x.Cajas);

            var resumenCajas = new List<CajaTicketResumenDto>();
            foreach (var grupo in gruposCajas)
            {
                var resumenStock = await _cajaRepo.ObtenerResumenStockAsync(
                    ProveedorSeleccionado!.CodigoProveedor,
                    grupo.Key);

                // The name falls back from the grouped entry's description to the catalog's
                // description, and then to "Caja #id". The second stock read becomes the current
                // inventory.
                resumenCajas.Add(new CajaTicketResumenDto
                {
                    CajaId = grupo.Key,
                    CajaNombre = grupo.FirstOrDefault()?.CajaDescripcion
                                 ?? TiposCaja.FirstOrDefault(x => x.CajaId == grupo.Key)?.Descripcion
                                 ?? $"Caja #{grupo.Key}",
                    InventarioInicialConProveedor = inventarioInicialCajas.TryGetValue(grupo.Key, out var inventarioInicial)
                        ? inventarioInicial
                        : 0,
                    CajasRecibidas = grupo.Sum(x => x.Cantidad),
                    InventarioConProveedor = Math.Max(0, resumenStock.PendienteConProveedor)
                });
            }

            var ticket = new PesajeTicketDto
            {
                Lote = lote,
                ProveedorCodigo = ProveedorSeleccionado.CodigoProveedor,
                KgNetos = kgNetos,
                TaraKgTotal = taraTotal,
                CajasTotal = cajasTotal,
                Tarimas = Intermedia.Count,
                Detalle = Intermedia.Select(i => new PesajeTicketDetalleDto
                {
                    Pallet = i.Pallet,
                    KgNeto = i.PesoKg,
                    Cajas = i.Cajas,
                    TaraKg = i.TaraKg
                }).ToList(),
                CajasInventario = resumenCajas
            };

            TicketGenerado?.Invoke(ticket);

            Notificar?.Invoke("Lote guardado correctamente.");
            await NuevoLoteAsync();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke(ex.Message);
        }
    }

    private void BuscarProveedor()
    {
        // Matches the loaded suppliers only, by exact code compared case-insensitively. When
        // nothing matches, the selection is left unchanged.
        var code = (BuscarCodigoProveedor ?? "").Trim();
        if (string.IsNullOrWhiteSpace(code)) return;

        var found = Proveedores.FirstOrDefault(x =>
            string.Equals(x.CodigoProveedor, code, StringComparison.OrdinalIgnoreCase));

        if (found == null)
        {
            Notificar?.Invoke($"No se encontró proveedor con código '{code}'.");
            return;
        }

        ProveedorSeleccionado = found;
    }

    /// <summary>
    /// Restores the lot, the supplier (when it is in the loaded list) and the mango type from the
    /// station's last draft, then rebuilds the rows. Lote is set directly, whatever the lot mode
    /// is.
    /// </summary>
    private async Task RecuperarPendienteAsync()
    {
        try
        {
            var borrador = await _pesajeService.ObtenerUltimoBorradorAsync(_estacionId);
            if (borrador == null)
            {
                Notificar?.Invoke("No hay pesajes pendientes por recuperar.");
                return;
            }

            _palletPendienteReemplazo = null;

            Lote = borrador.FolioLote;

            var prov = Proveedores.FirstOrDefault(x =>
                string.Equals(x.CodigoProveedor, borrador.CodigoProveedor, StringComparison.OrdinalIgnoreCase));
            if (prov != null) ProveedorSeleccionado = prov;

            // A mango type missing from the list is added to it so it can still be selected.
            AsegurarTipoMangoSeleccionado(borrador.TipoMango);

            var cajasDisponibles = (await _cajaRepo.ObtenerActivasAsync())
                .ToDictionary(x => x.CajaId);

            Intermedia.Clear();
            // Sorted by the index PalletService derives and then by name. A repeated pallet name
            // keeps only its first row in that order.
            foreach (var detalle in borrador.Detalles.OrderBy(x => PalletService.ObtenerIndice(x.Pallet)).ThenBy(x => x.Pallet))
            {
                if (Intermedia.Any(x => string.Equals(x.Pallet, detalle.Pallet, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Descriptions come from the current active catalog. Ids that are not in it are
                // shown as "Caja #id".
                var cajas = detalle.CajasDetalle
                    .Where(x => x.CajaId > 0 && x.Cantidad > 0)
                    .Select(x => new PesajeItemCajaVm
                    {
                        CajaId = x.CajaId,
                        CajaDescripcion = cajasDisponibles.TryGetValue(x.CajaId, out var caja) ? caja.Descripcion : $"Caja #{x.CajaId}",
                        Cantidad = x.Cantidad
                    })
                    .ToList();

                // Drafts without a per-box breakdown fall back to their single box fields.
                if (cajas.Count == 0 && detalle.CajaId > 0 && detalle.Cajas > 0)
                {
                    cajas.Add(new PesajeItemCajaVm
                    {
                        CajaId = detalle.CajaId,
                        CajaDescripcion = cajasDisponibles.TryGetValue(detalle.CajaId, out var caja) ? caja.Descripcion : $"Caja #{detalle.CajaId}",
                        Cantidad = detalle.Cajas
                    });
                }

                Intermedia.Add(new PesajeItemVm
                {
                    Lote = borrador.FolioLote,
                    Pallet = detalle.Pallet,
                    PesoKg = detalle.PesoNetoKg,
                    CajaId = cajas.FirstOrDefault()?.CajaId ?? detalle.CajaId,
                    CajaDescripcion = cajas.Count > 0 ? ConstruirDescripcionCajas(cajas) : detalle.CajaId > 0 ? $"Caja #{detalle.CajaId}" : "",
                    Cajas = cajas.Count > 0 ? cajas.Sum(x => x.Cantidad) : detalle.Cajas,
                    TaraKg = detalle.TaraKg,
                    PesoBrutoKg = detalle.PesoBrutoKg,
                    TarimaKg = detalle.TarimaKg,
                    Observaciones = "",
                    CajasDetalle = cajas
                });
            }

            // The next pallet name follows the recovered rows, since the pending replacement was
            // cleared above.
            ActualizarPalletSiguiente();

            Notificar?.Invoke($"Recuperado: Lote {borrador.FolioLote} ({Intermedia.Count} tarimas).");
            GuardarCommand.RaiseCanExecuteChanged();
            AgregarCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke(ex.Message);
        }
    }

    private void Reimprimir()
    {
        // A blank lot is ignored here too, although the command is already disabled for it.
        var lote = (ReimprimirLote ?? "").Trim();
        if (string.IsNullOrWhiteSpace(lote)) return;

        ReimpresionSolicitada?.Invoke(lote);
    }

    public Task<bool> EliminarLineaAntesDeGuardarAsync(PesajeItemVm item, int causaId)
        => RetirarLineaAntesDeGuardarAsync(item, causaId, iniciarReemplazo: false);

    public Task<bool> PrepararReemplazoAsync(PesajeItemVm item, int causaId)
        => RetirarLineaAntesDeGuardarAsync(item, causaId, iniciarReemplazo: true);

    /// <summary>
    /// Writes the audit log first, then deletes the draft row, then removes the row from memory.
    /// Nothing here catches exceptions, so a failed log call removes nothing and the exception
    /// reaches the caller. The user name recorded is Environment.UserName.
    /// </summary>
    private async Task<bool> RetirarLineaAntesDeGuardarAsync(PesajeItemVm item, int causaId, bool iniciarReemplazo)
    {
        if (item == null) return false;

        var estacionUsuario = Environment.UserName;

        // 1) Log para auditoria (aunque no haya sido guardada en lote/detalle)
        await _pesajeService.InsertarSupLogAsync(
            item.Lote,
            _estacionId,
            item.Pallet,
            item.PesoKg,
            item.TaraKg,
            item.Cajas,
            causaId,
            estacionUsuario);

        // 2) Borrar la tarima del borrador (memoria + borrador guardado)
        await _pesajeService.BorrarBorradorDetalleAsync(item.Lote, _estacionId, item.Pallet);
        // Matches both pallet and lot, compared case-insensitively. ToList takes a snapshot so the
        // collection can be changed while looping.
        foreach (var x in Intermedia.Where(x =>
                     string.Equals(x.Pallet, item.Pallet, StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(x.Lote, item.Lote, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Intermedia.Remove(x);
        }

        // A replacement reserves the pallet name for the next Agregar. A plain deletion cancels
        // any pending replacement.
        _palletPendienteReemplazo = iniciarReemplazo ? item.Pallet : null;

        ActualizarPalletSiguiente();
        GuardarCommand.RaiseCanExecuteChanged();
        AgregarCommand.RaiseCanExecuteChanged();

        return true;
    }

    /// <summary>
    /// ToString returns Nombre, so the plain text form of an option shows its name.
    /// </summary>
    public sealed class TarimaOption
    {
        public string Nombre { get; init; } = "";
        public decimal Kg { get; init; }

        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Selects the preferred value first, adding it to the list if it is missing, then the current
    /// value, then the first entry. The result is null when the list is empty. Example: preferred
    /// "kent " is trimmed to "kent", which matches an existing "Kent", so "Kent" is selected and
    /// nothing is added.
    /// </summary>
    private void AsegurarTipoMangoSeleccionado(string? preferido = null)
    {
        var valorPreferido = (preferido ?? "").Trim();
        var actual = (TipoMangoSeleccionado ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(valorPreferido) &&
            !TiposMango.Any(x => string.Equals(x, valorPreferido, StringComparison.OrdinalIgnoreCase)))
        {
            TiposMango.Add(valorPreferido);
        }

        TipoMangoSeleccionado =
            TiposMango.FirstOrDefault(x => string.Equals(x, valorPreferido, StringComparison.OrdinalIgnoreCase))
            ?? TiposMango.FirstOrDefault(x => string.Equals(x, actual, StringComparison.OrdinalIgnoreCase))
            ?? TiposMango.FirstOrDefault();
    }

    private void ActualizarPalletSiguiente()
    {
        // A pending replacement takes priority. Otherwise PalletService computes the next name
        // from the pallet names in the current rows.
        Pallet = !string.IsNullOrWhiteSpace(_palletPendienteReemplazo)
            ? _palletPendienteReemplazo
            : PalletService.CalcularPalletSiguiente(Intermedia.Select(x => x.Pallet));

        OnPropertyChanged(nameof(TieneReemplazoPendiente));
        OnPropertyChanged(nameof(EstadoPalletTexto));
    }
}
