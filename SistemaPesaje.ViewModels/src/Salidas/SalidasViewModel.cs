/*
 * Drives the screen that records outgoing weighings of a lot as pallets of one of two output
 * types, valued 1 and 2 and shown as Rezaga 1 and Rezaga 2. Pallets are first stored as drafts and
 * later made definitive. A folio is looked up through the lot repository, which fills provider,
 * date, status and total kg and sets LoteCargado; the salidas service then supplies the saved
 * totals per type and the next pallet name. Each pallet's net weight is the live scale gross minus
 * a tare from the chosen pallet and box weights. The pallet is stored as a draft and listed in
 * Intermedia. The final save moves the draft for folio, station and type to definitive and
 * publishes its ticket. All feedback leaves through the Notificar, TicketGenerado and
 * ReimpresionSolicitada events.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.Domain.Services;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Salidas;

public sealed class SalidasViewModel : ViewModelBase
{
    private readonly ILoteRepository _lotes;
    private readonly ISalidasService _salidas;
    private readonly ITaraRepository _taraRepo;
    /// <summary>
    /// Station id passed to the draft, pending-list, next-pallet and deletion-log calls, so drafts
    /// are kept per station; the saved-total and ticket lookups take only folio and type.
    /// </summary>
    private readonly int _estacionId;
    /// <summary>
    /// Extra gate checked first by PuedeAgregar and PuedeGuardar; a null constructor argument makes
    /// it always true.
    /// </summary>
    private readonly Func<bool> _puedeCapturar;

    public event Action<string>? Notificar;
    public event Action<SistemaPesaje.Application.Reports.Dtos.SalidasTicketDto>? TicketGenerado;
    /// <summary>
    /// Carries the trimmed reprint folio and the value of the currently selected output type.
    /// </summary>
    public event Action<(string, byte)>? ReimpresionSolicitada;

    // ======================
    // Recuperar borrador
    // ======================
    public ObservableCollection<BorradorPendienteOption> BorradoresPendientes { get; } = new();

    private BorradorPendienteOption? _borradorSeleccionado;
    /// <summary>
    /// Selecting a draft switches the output type to the draft's type, falling back to the first
    /// option when no value matches. That switch clears the capture and reloads totals and pallet
    /// name. Clearing the selection leaves the type as it was.
    /// </summary>
    public BorradorPendienteOption? BorradorSeleccionado
    {
        get => _borradorSeleccionado;
        set
        {
            if (SetProperty(ref _borradorSeleccionado, value))
            {
                if (value != null)
                {
                    var tipo = TiposSalida.FirstOrDefault(x => x.Valor == value.TipoSalida) ?? TiposSalida[0];
                    TipoSalidaSeleccionado = tipo;
                }

                RecuperarBorradorCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// One pending draft as listed by the service for this station.
    /// </summary>
    public sealed class BorradorPendienteOption
    {
        public string FolioLote { get; init; } = "";
        public byte TipoSalida { get; init; }
        public int BorradorId { get; init; }

        /// <summary>
        /// Any value other than 1 is shown as Rezaga 2.
        /// </summary>
        public string TipoTexto => TipoSalida == 1 ? "Rezaga 1" : "Rezaga 2";
        public override string ToString() => $"{FolioLote} - {TipoTexto}";
    }

    public sealed record TipoSalidaOption(byte Valor, string Nombre)
    {
        public override string ToString() => Nombre;
    }

    public RelayCommand RefrescarPendientesCommand { get; }

    /// <summary>
    /// Rebuilds the pending list from the service for this station. The old selection is then kept
    /// only if the new list has an entry with the same folio, type and draft id. The comparison is
    /// done field by field because Clear and rebuild create new option objects, so the old
    /// reference is never in the new list. Failures are only reported and leave the list as far as
    /// it got.
    /// </summary>
    private async Task CargarBorradoresPendientesAsync()
    {
        try
        {
            var data = await _salidas.ObtenerBorradoresPendientesAsync(_estacionId);
            BorradoresPendientes.Clear();
            foreach (var d in data)
                BorradoresPendientes.Add(new BorradorPendienteOption
                {
                    FolioLote = d.FolioLote,
                    TipoSalida = d.TipoSalida,
                    BorradorId = d.BorradorId
                });

            if (BorradorSeleccionado != null && !BorradoresPendientes.Any(b =>
                b.FolioLote == BorradorSeleccionado.FolioLote &&
                b.TipoSalida == BorradorSeleccionado.TipoSalida &&
                b.BorradorId == BorradorSeleccionado.BorradorId))
            {
                BorradorSeleccionado = null;
            }
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("Error al cargar pendientes: " + ex.Message);
        }
    }

    // ======================
    // Propiedades
    // ======================
    private string _folioLote = "";
    public string FolioLote
    {
        get => _folioLote;
        set
        {
            if (SetProperty(ref _folioLote, value))
            {
                // Editing the folio unloads the lot, so pallets go only to a folio that BuscarAsync
                // has found and loaded, never with the totals of the lot loaded before.
                if (LoteCargado)
                    LimpiarResumen();
                // Both Buscar and Guardar require a non-blank folio, so both are re-queried on
                // every edit.
                BuscarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _reimprimirFolio = "";
    public string ReimprimirFolio
    {
        get => _reimprimirFolio;
        set
        {
            if (SetProperty(ref _reimprimirFolio, value))
            {
                ReimprimirCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _loteCargado;
    /// <summary>
    /// Gates pausing, adding and saving; only BuscarAsync and RecuperarBorradorAsync set it true.
    /// </summary>
    public bool LoteCargado
    {
        get => _loteCargado;
        private set
        {
            if (SetProperty(ref _loteCargado, value))
            {
                PausarLoteCommand.RaiseCanExecuteChanged();
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _proveedor = "";
    public string Proveedor { get => _proveedor; private set => SetProperty(ref _proveedor, value); }

    private DateTime? _fechaCaptura;
    public DateTime? FechaCaptura { get => _fechaCaptura; private set => SetProperty(ref _fechaCaptura, value); }

    private string _estatus = "";
    public string Estatus { get => _estatus; private set => SetProperty(ref _estatus, value); }

    private decimal _kgTotales;
    /// <summary>
    /// The export estimate is computed from this value, so a change also notifies the estimate and
    /// its text.
    /// </summary>
    public decimal KgTotales
    {
        get => _kgTotales;
        private set
        {
            if (SetProperty(ref _kgTotales, value))
            {
                OnPropertyChanged(nameof(ExportacionEstimado));
                OnPropertyChanged(nameof(ExportacionKgTexto));
            }
        }
    }

    // ======================
    // Tara (tarima + cajas)
    // ======================
    public sealed class TarimaOption
    {
        public string Nombre { get; init; } = "";
        public decimal Kg { get; init; }
        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Both tare lists start empty and are filled by CargarTarasAsync, which the constructor starts
    /// without awaiting.
    /// </summary>
    public ObservableCollection<TarimaOption> TiposTarima { get; }
    public ObservableCollection<TarimaOption> TiposCaja { get; }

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

    private TarimaOption? _cajaSeleccionada;
    public TarimaOption? CajaSeleccionada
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
    /// Name of the next pallet to capture. It starts at P1 and is replaced by the service's
    /// next-pallet value once a lot is loaded.
    /// </summary>
    private string _pallet = "P1";
    public string Pallet
    {
        get => _pallet;
        private set => SetProperty(ref _pallet, value);
    }

    private decimal _pesoBrutoEnVivo;
    public decimal PesoBrutoEnVivo
    {
        get => _pesoBrutoEnVivo;
        private set
        {
            if (SetProperty(ref _pesoBrutoEnVivo, value))
                RecalcularTaraYNeto();
        }
    }

    private decimal _taraKg;
    public decimal TaraKg { get => _taraKg; private set => SetProperty(ref _taraKg, value); }

    private decimal _pesoNeto;
    public decimal PesoNeto
    {
        get => _pesoNeto;
        private set
        {
            if (SetProperty(ref _pesoNeto, value))
                AgregarCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Entry point for scale readings; the setter recomputes tare and net whenever the gross weight
    /// changes.
    /// </summary>
    public void SetPesoDesdeBascula(decimal w) => PesoBrutoEnVivo = w;

    /// <summary>
    /// Tare is the pallet kg plus boxes times box kg, and a negative box count counts as zero. Net
    /// is gross minus tare, floored at zero. Example: pallet 13.5 kg and 20 boxes of 1.5 kg give a
    /// tare of 43.5 kg. A gross of 500 kg gives a net of 456.5 kg. A gross of 40 kg gives a net of
    /// 0, which keeps Agregar disabled.
    /// </summary>
    private void RecalcularTaraYNeto()
    {
        var tarima = TarimaSeleccionada?.Kg ?? 0m;
        var caja = CajaSeleccionada?.Kg ?? 0m;
        var cajasKg = Math.Max(0, CajasRecibidas) * caja;
        TaraKg = tarima + cajasKg;

        var neto = PesoBrutoEnVivo - TaraKg;
        PesoNeto = neto < 0 ? 0m : neto;
    }

    /// <summary>
    /// Reloads the active pallet and box tare catalogs. Both queries run before either list is
    /// cleared, so a failure in either query leaves both lists unchanged. An empty result gets one
    /// built-in option, so each list ends with at least one entry and a selection. On failure, the
    /// built-in option is added only to an empty list, and the error is reported.
    /// </summary>
    public async Task CargarTarasAsync()
    {
        // Selections are captured by name before the rebuild, because the rebuilt lists hold new
        // objects and the previous choice can only be found again by name.
        var tarimaActual = TarimaSeleccionada?.Nombre;
        var cajaActual = CajaSeleccionada?.Nombre;

        try
        {
            var tarimas = await _taraRepo.ObtenerActivasPorTipoAsync("Tarima");
            var cajas = await _taraRepo.ObtenerActivasPorTipoAsync("Caja");

            TiposTarima.Clear();
            foreach (var t in tarimas)
                TiposTarima.Add(new TarimaOption { Nombre = t.Descripcion, Kg = t.PesoKg });

            TiposCaja.Clear();
            foreach (var c in cajas)
                TiposCaja.Add(new TarimaOption { Nombre = c.Descripcion, Kg = c.PesoKg });

            if (TiposTarima.Count == 0)
                TiposTarima.Add(new TarimaOption { Nombre = "Tarima 1 (13.50 kg)", Kg = 13.5m });
            if (TiposCaja.Count == 0)
                TiposCaja.Add(new TarimaOption { Nombre = "Caja estandar (1.50 kg)", Kg = 1.5m });

            // Keeps the previous choice if a catalog entry with that name still exists; otherwise
            // it picks the first entry.
            TarimaSeleccionada = TiposTarima.FirstOrDefault(x => x.Nombre == tarimaActual) ?? TiposTarima.FirstOrDefault();
            CajaSeleccionada = TiposCaja.FirstOrDefault(x => x.Nombre == cajaActual) ?? TiposCaja.FirstOrDefault();
            RecalcularTaraYNeto();
        }
        catch (Exception ex)
        {
            // Mantiene operacion aunque BD no este disponible.
            if (TiposTarima.Count == 0)
                TiposTarima.Add(new TarimaOption { Nombre = "Tarima 1 (13.50 kg)", Kg = 13.5m });
            if (TiposCaja.Count == 0)
                TiposCaja.Add(new TarimaOption { Nombre = "Caja estandar (1.50 kg)", Kg = 1.5m });
            TarimaSeleccionada = TiposTarima.FirstOrDefault(x => x.Nombre == tarimaActual) ?? TiposTarima.FirstOrDefault();
            CajaSeleccionada = TiposCaja.FirstOrDefault(x => x.Nombre == cajaActual) ?? TiposCaja.FirstOrDefault();
            RecalcularTaraYNeto();
            Notificar?.Invoke("No fue posible cargar el catalogo de taras: " + ex.Message);
        }
    }

    private decimal _rezaga1Guardada;
    /// <summary>
    /// Total already saved for Rezaga 1 on the loaded folio, read by CargarTotalesGuardadosAsync;
    /// it feeds the export estimate.
    /// </summary>
    public decimal Rezaga1Guardada
    {
        get => _rezaga1Guardada;
        private set
        {
            if (SetProperty(ref _rezaga1Guardada, value))
            {
                OnPropertyChanged(nameof(ExportacionEstimado));
                OnPropertyChanged(nameof(ExportacionKgTexto));
            }
        }
    }

    private decimal _rezaga2Guardada;
    /// <summary>
    /// Total already saved for Rezaga 2 on the loaded folio; it feeds the export estimate the same
    /// way.
    /// </summary>
    public decimal Rezaga2Guardada
    {
        get => _rezaga2Guardada;
        private set
        {
            if (SetProperty(ref _rezaga2Guardada, value))
            {
                OnPropertyChanged(nameof(ExportacionEstimado));
                OnPropertyChanged(nameof(ExportacionKgTexto));
            }
        }
    }

    /// <summary>
    /// Net kg of the pallets in capture, summed again on every read; Intermedia's change handler
    /// notifies it.
    /// </summary>
    public decimal TotalIntermedia => Intermedia.Sum(x => x.PesoKg);

    // Final = Kg totales del lote - Rezaga 1 guardada - Rezaga 2 guardada - (en captura actual)
    public decimal ExportacionEstimado
    {
        get
        {
            var r1 = Rezaga1Guardada;
            var r2 = Rezaga2Guardada;

            // Despues de guardar Rezaga 2 se vuelve exportacion final.
            // En captura (antes de guardar) se descuenta el acumulado a la salida actual.
            if ((TipoSalidaSeleccionado?.Valor ?? 0) == 1)
                r1 += TotalIntermedia;
            else
                r2 += TotalIntermedia;

            return KgTotales - r1 - r2;
        }
    }

    public string ResumenSalida
        => $"Guardado: R1={Rezaga1Guardada:N1} kg | R2={Rezaga2Guardada:N1} kg | En captura={TotalIntermedia:N1} kg";

    public string ExportacionKgTexto
        => $"Exportación estimada: {ExportacionEstimado:N1} kg (se fija al guardar Rezaga 2)";

    public ObservableCollection<TipoSalidaOption> TiposSalida { get; }
    public ObservableCollection<SalidaItemVm> Intermedia { get; } = new();

    /// <summary>
    /// Assigned in the constructor from the first option before anything reads it.
    /// </summary>
    private TipoSalidaOption _tipoSalidaSeleccionado = null!;
    public TipoSalidaOption TipoSalidaSeleccionado
    {
        get => _tipoSalidaSeleccionado;
        set
        {
            // Switching type clears only the on-screen capture, not stored drafts. The totals and
            // pallet reloads are started without awaiting, so their results can arrive after the
            // setter returns.
            if (SetProperty(ref _tipoSalidaSeleccionado, value))
            {
                ResetCaptura();
                _ = CargarTotalesGuardadosAsync();
                _ = ActualizarPalletSiguienteAsync();
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Clears the capture on screen and returns the pallet name to P1, while keeping the tare
    /// selections. Callers that want the real next pallet must call ActualizarPalletSiguienteAsync
    /// afterwards.
    /// </summary>
    private void ResetCaptura()
    {
        Intermedia.Clear();
        Pallet = "P1";
        CajasRecibidas = 0;
        PesoBrutoEnVivo = 0m;
        RecalcularTaraYNeto();
    }

    // ======================
    // Commands
    // ======================
    public RelayCommand BuscarCommand { get; }
    public RelayCommand PausarLoteCommand { get; }
    public RelayCommand RecuperarBorradorCommand { get; }
    public RelayCommand AgregarCommand { get; }
    public RelayCommand GuardarCommand { get; }
    public RelayCommand ReimprimirCommand { get; }

    /// <summary>
    /// The commands and the Intermedia handler must exist before the first output type is assigned,
    /// because that setter raises CanExecuteChanged on them. At that point no lot is loaded, so the
    /// totals and pallet reloads it starts return at once.
    /// </summary>
    public SalidasViewModel(
            ILoteRepository lotes,
            ISalidasService salidas,
            ITaraRepository taraRepo,
            int estacionId,
            Func<bool>? puedeCapturar = null)
    {
        _lotes = lotes;
        _salidas = salidas;
        _taraRepo = taraRepo;
         _estacionId = estacionId;
        _puedeCapturar = puedeCapturar ?? (() => true);


        BuscarCommand = new RelayCommand(async () => await BuscarAsync(), () => !string.IsNullOrWhiteSpace(FolioLote));
        PausarLoteCommand = new RelayCommand(() => PausarLote(), () => LoteCargado);
        RefrescarPendientesCommand = new RelayCommand(async () => await CargarBorradoresPendientesAsync());
        RecuperarBorradorCommand = new RelayCommand(async () => await RecuperarBorradorAsync(), () => BorradorSeleccionado != null);

        AgregarCommand = new RelayCommand(async () => await AgregarAsync(), PuedeAgregar);
        GuardarCommand = new RelayCommand(async () => await GuardarAsync(), PuedeGuardar);
        // Every change to Intermedia moves the figures computed from it and the Guardar state.
        Intermedia.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TotalIntermedia));
            OnPropertyChanged(nameof(ResumenSalida));
            OnPropertyChanged(nameof(ExportacionEstimado));
            OnPropertyChanged(nameof(ExportacionKgTexto));
            GuardarCommand.RaiseCanExecuteChanged();
        };
        // Reprint uses the typed folio with whichever output type is currently selected.
        ReimprimirCommand = new RelayCommand(
            () =>
            {
                var folio = (ReimprimirFolio ?? "").Trim();
                if (string.IsNullOrWhiteSpace(folio)) return;
                ReimpresionSolicitada?.Invoke((folio, TipoSalidaSeleccionado.Valor));
            },
            () => !string.IsNullOrWhiteSpace(ReimprimirFolio));

        TiposSalida = new ObservableCollection<TipoSalidaOption>
            {
                new(1, "Rezaga 1"),
                new(2, "Rezaga 2")
            };

        TipoSalidaSeleccionado = TiposSalida[0];
        TiposTarima = new ObservableCollection<TarimaOption>();
        TiposCaja = new ObservableCollection<TarimaOption>();
        Pallet = "P1";

        _ = CargarBorradoresPendientesAsync();
        _ = CargarTarasAsync();
    }


    // ======================
    // Método principal
    // ======================
    private async Task BuscarAsync()
    {
        try
        {
            var folio = (FolioLote ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folio))
                return;

            var resumen = await _lotes.ObtenerResumenAsync(folio);
            if (resumen is null)
            {
                LoteCargado = false;
                LimpiarResumen();
                Notificar?.Invoke("No se encontró el lote.");
                return;
            }

            Proveedor = resumen.CodigoProveedor + " - " + resumen.ProveedorNombre;
            FechaCaptura = resumen.FechaCaptura;
            Estatus = resumen.Estatus;
            KgTotales = resumen.KgTotales;

            LoteCargado = true;

            await CargarTotalesGuardadosAsync();
            ResetCaptura();
            await ActualizarPalletSiguienteAsync();

            Notificar?.Invoke("Lote cargado.");
        }
        catch (Exception ex)
        {
            LoteCargado = false;
            Notificar?.Invoke("Error al buscar: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the lot of the selected draft and then refills the capture with the service's latest
    /// draft lines for that folio, station and type.
    /// </summary>
    private async Task RecuperarBorradorAsync()
    {
        try
        {
            if (BorradorSeleccionado is null)
                return;

            var folio = BorradorSeleccionado.FolioLote.Trim();
            var tipo = BorradorSeleccionado.TipoSalida;

            var resumen = await _lotes.ObtenerResumenAsync(folio);
            if (resumen is null)
            {
                Notificar?.Invoke("No se encontró el lote para recuperar borrador.");
                return;
            }

            // Setting FolioLote unloads any lot loaded before, and the fields below load this one.
            // The type was already switched when the draft was selected, and that switch cleared
            // the capture.
            FolioLote = folio;
            // If the folio is unchanged, its setter does nothing, which is harmless because every
            // summary field is assigned here.
            Proveedor = resumen.CodigoProveedor + " - " + resumen.ProveedorNombre;
            FechaCaptura = resumen.FechaCaptura;
            Estatus = resumen.Estatus;
            KgTotales = resumen.KgTotales;
            LoteCargado = true;

            await CargarTotalesGuardadosAsync();

            // 🔥 Cargar el ÚLTIMO detalle del borrador en captura (no mayor/menor).
            var ultimoBorrador = await _salidas.ObtenerUltimoBorradorAsync(folio, _estacionId, tipo);

            // With no stored draft, the lot stays loaded with an empty capture.
            if (ultimoBorrador == null)
            {
                ResetCaptura();
                Notificar?.Invoke("No hay borrador para ese folio/tipo.");
                return;
            }

            Intermedia.Clear();
            // Lines are read dynamically, so each one needs Pallet, PesoNetoKg, TaraKg,
            // PesoBrutoKg, Cajas and TarimaKg convertible by these casts. A missing member throws
            // a runtime binder exception, which the catch reports after some lines may already be
            // listed.
            foreach (dynamic d in ultimoBorrador.Value.Item2)
            {
                Intermedia.Add(new SalidaItemVm
                {
                    Lote = folio,
                    TipoSalidaValor = tipo,
                    TipoSalida = tipo == 1 ? "Rezaga 1" : "Rezaga 2",
                    Pallet = (string)d.Pallet,
                    PesoKg = (decimal)d.PesoNetoKg,
                    TaraKg = (decimal)d.TaraKg,
                    PesoBrutoKg = (decimal)d.PesoBrutoKg,
                    Cajas = (int)d.Cajas,
                    TarimaKg = (decimal)d.TarimaKg
                });
            }

            // Fetched after the recovered lines are listed, so the next pallet follows the
            // recovered ones.
            await ActualizarPalletSiguienteAsync();
            OnPropertyChanged(nameof(ResumenSalida));
            OnPropertyChanged(nameof(ExportacionKgTexto));
            GuardarCommand.RaiseCanExecuteChanged();

            Notificar?.Invoke($"Borrador recuperado: {Intermedia.Count} tarimas ({(tipo == 1 ? "Rezaga 1" : "Rezaga 2")}).");
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("Error al recuperar borrador: " + ex.Message);
        }
    }
    /// <summary>
    /// LimpiarResumen runs first and sets LoteCargado false, so emptying the folio afterwards only
    /// refreshes the commands and does not clear again.
    /// </summary>
    private void PausarLote()
    {
        // No borramos el borrador en BD: solo limpiamos pantalla para que puedas abrir otro lote ahora.
        // Si ya existía borrador, el partial de la tarima no se pierde: seguirá guardado.
        try
        {
            LimpiarResumen();
            FolioLote = "";
            Notificar?.Invoke("Lote pausado. El borrador queda guardado.");
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("Error al pausar: " + ex.Message);
        }
    }

    /// <summary>
    /// Needs a loaded lot and a non-blank folio; otherwise both saved totals keep their old values.
    /// Exceptions are not caught here and reach the caller's handler.
    /// </summary>
    private async Task CargarTotalesGuardadosAsync()
    {
        if (!LoteCargado) return;

        var folio = (FolioLote ?? "").Trim();
        if (string.IsNullOrWhiteSpace(folio)) return;

        Rezaga1Guardada = await _salidas.ObtenerTotalSalidaAsync(folio, 1);
        Rezaga2Guardada = await _salidas.ObtenerTotalSalidaAsync(folio, 2);

            OnPropertyChanged(nameof(ResumenSalida));
            OnPropertyChanged(nameof(ExportacionKgTexto));
    }

    /// <summary>
    /// Without a loaded lot or folio, the name is P1. Otherwise the service supplies it for folio,
    /// station and type, defaulting to type 1 when none is selected. If the service throws, the
    /// name is computed locally from the number of pallets in capture.
    /// </summary>
    private async Task ActualizarPalletSiguienteAsync()
    {
        if (!LoteCargado)
        {
            Pallet = "P1";
            return;
        }

        var folio = (FolioLote ?? "").Trim();
        var tipo = TipoSalidaSeleccionado?.Valor ?? 1;

        if (string.IsNullOrWhiteSpace(folio))
        {
            Pallet = "P1";
            return;
        }

        try
        {
            Pallet = await _salidas.ObtenerSiguientePalletAsync(folio, _estacionId, tipo);
        }
        catch
        {
            Pallet = PalletService.CalcularPalletSiguiente(Intermedia.Count);
        }
    }

    /// <summary>
    /// Requires a positive net weight and at least one box, so a gross at or below the tare, or a
    /// zero box count, keeps Agregar disabled.
    /// </summary>
    private bool PuedeAgregar()
     => _puedeCapturar() &&
       LoteCargado &&
       !string.IsNullOrWhiteSpace(FolioLote) &&
       PesoNeto > 0 && CajasRecibidas > 0;


    /// <summary>
    /// Builds the pallet from the current screen values, stores it as a draft and lists it. It then
    /// fetches the next pallet name and clears the box count for the next pallet. Tare selections
    /// and the gross weight are kept. Any failure is reported and nothing further runs.
    /// </summary>
    private async Task AgregarAsync()
    {
        try
        {
            var folio = (FolioLote ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folio)) return;

            var tipo = TipoSalidaSeleccionado?.Valor ?? 1;
            var tarimaKg = TarimaSeleccionada?.Kg ?? 0m;

            var item = new SalidaItemVm
            {
                Lote = folio,
                TipoSalida = tipo == 1 ? "Rezaga 1" : "Rezaga 2",
                TipoSalidaValor = tipo,
                Pallet = Pallet,
                PesoKg = PesoNeto,
                Cajas = Math.Max(0, CajasRecibidas),
                TaraKg = TaraKg,
                PesoBrutoKg = PesoBrutoEnVivo,
                TarimaKg = tarimaKg
            };

            await _salidas.GuardarBorradorAsync(
                folio,
                _estacionId,
                tipo,
                item.Pallet,
                item.PesoKg,
                item.TaraKg,
                item.PesoBrutoKg,
                item.Cajas,
                item.TarimaKg
                );

            // The item is listed only once GuardarBorradorAsync has stored it, because the final
            // save moves the stored draft. An exception from the save is reported by the catch,
            // and the item is not listed.
            Intermedia.Add(item);

            await ActualizarPalletSiguienteAsync();

            // Limpiar la entrada de cajas para el siguiente partial.
            CajasRecibidas = 0;
            // The box setter recomputes only when the value changed; this call recomputes in every
            // case.
            RecalcularTaraYNeto();
            // PesoBrutoEnVivo se actualiza por bascula/monitor

            OnPropertyChanged(nameof(ResumenSalida));
            OnPropertyChanged(nameof(ExportacionKgTexto));
            GuardarCommand.RaiseCanExecuteChanged();

            await CargarBorradoresPendientesAsync();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("Error al guardar: " + ex.Message);
        }
    }

    /// <summary>
    /// Saving needs at least one pallet in capture besides a loaded lot.
    /// </summary>
    private bool PuedeGuardar()
     => _puedeCapturar() &&
       LoteCargado &&
       !string.IsNullOrWhiteSpace(FolioLote) &&
       Intermedia.Any();

    /// <summary>
    /// Makes the stored draft definitive and then reloads the totals. ResetCaptura runs before the
    /// pallet lookup so its P1 is replaced. It then publishes the ticket when one is found. The
    /// export figure in the message is read after the reload with an empty capture. Example: a 1000
    /// kg lot with 150 kg Rezaga 1 and 300 kg Rezaga 2 now saved gives 550 kg.
    /// </summary>
    private async Task GuardarAsync()
    {
        try
        {
            var folio = (FolioLote ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folio)) return;

            var tipo = TipoSalidaSeleccionado?.Valor ?? 1;

            // 1) Mover borrador -> definitivo (para imprimir luego por folio + tipo)
            await _salidas.GuardarDefinitivoDesdeBorradorAsync(folio, _estacionId, tipo);

            // 2) Refrescar totales y limpiar captura
            await CargarTotalesGuardadosAsync();
            ResetCaptura();
            await ActualizarPalletSiguienteAsync();

            // 3) Ya no abrimos diálogos en el VM: esto lo hace el View.
            var ticket = await _salidas.ObtenerTicketAsync(folio, tipo);
            if (ticket != null)
                TicketGenerado?.Invoke(ticket);

            Notificar?.Invoke(tipo == 2
                ? $"Rezaga 2 guardada. Exportación final = {ExportacionEstimado:N1} kg"
                : "Rezaga 1 guardada. (La exportación se fija al guardar Rezaga 2)");

            await CargarBorradoresPendientesAsync();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke("Error al guardar: " + ex.Message);
        }
    }

    /// <summary>
    /// Passes through the service's list of deletion causes.
    /// </summary>
    public Task<System.Collections.Generic.List<SistemaPesaje.Application.Reports.Dtos.CausaBorradoDto>> ObtenerCausasAsync()
    => _salidas.ObtenerCausasBorradoAsync();

    /// <summary>
    /// Logs the deletion with the cause and the OS user name, and then deletes the stored draft
    /// line identified by folio, station, type and pallet. Only after both calls succeed is the
    /// line removed from the screen. Nothing is caught here, so an exception reaches the caller and
    /// the line stays listed. The pending-list refresh at the end is not awaited.
    /// </summary>
    public async Task EliminarLineaAntesDeGuardarAsync(SalidaItemVm item, int causaId)
    {
        var usuario = Environment.UserName;

        await _salidas.InsertarSupLogAsync(
            item.Lote,
            _estacionId,
            item.TipoSalidaValor,
            item.Pallet,
            item.PesoKg,
            item.TaraKg,
            item.Cajas,
            causaId,
            usuario
        );

        await _salidas.BorrarBorradorDetalleAsync(
            item.Lote,
            _estacionId,
            item.TipoSalidaValor,
            item.Pallet
        );

        Intermedia.Remove(item);

        await ActualizarPalletSiguienteAsync();
        OnPropertyChanged(nameof(ResumenSalida));
        OnPropertyChanged(nameof(ExportacionKgTexto));
        GuardarCommand.RaiseCanExecuteChanged();
        _ = CargarBorradoresPendientesAsync();
    }

    /// <summary>
    /// Unloads the lot by zeroing the summary and saved totals and clearing the capture.
    /// LoteCargado is set false last. FolioLote and the tare selections are left as they are.
    /// </summary>
    private void LimpiarResumen()
    {
        Proveedor = "";
        FechaCaptura = null;
        Estatus = "";
        KgTotales = 0m;
        Rezaga1Guardada = 0m;
        Rezaga2Guardada = 0m;
        ResetCaptura();
        LoteCargado = false;
    }
}
