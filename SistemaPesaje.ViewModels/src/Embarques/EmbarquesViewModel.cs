/*
 * Drives the shipment capture screen. It builds a shipment as a list of pallet lines, each
 * weighing gross minus pallet and box tare and splitting its net kilograms across one or more
 * origin lots against the rezaga still available per lot. Every change to the line list or the
 * shipment header is mirrored into a per-station draft through IEmbarquesService, so an
 * interrupted shipment is restored at start-up or on request. Saving sends the lines, raises a
 * ticket event and starts a fresh shipment. Two special destinations switch the gross weight from
 * scale readings to typed entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.Domain.Services;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Embarques;

/// <summary>
/// Start-up runs without being awaited from the constructor. The draft-saving property setters stay
/// inactive until it finishes, and while a draft is being restored.
/// </summary>
public sealed class EmbarquesViewModel : ViewModelBase
{
    /// <summary>
    /// Origin code that stands for a pallet with no associated lot. It is accepted only when it is
    /// the sole origin of a line.
    /// </summary>
    private const string LoteSalidaLibre = "SL";
    /// <summary>
    /// Destination names matched case-insensitively by PermitePesoManual. Both are appended as
    /// special options after the customer list.
    /// </summary>
    private const string DestinoDeshidratacion = "Deshidratacion";
    private const string DestinoMerma = "Merma";
    private readonly IEmbarquesService _embarques;
    private readonly ITaraRepository _taraRepo;
    private readonly IClienteRepository _clienteRepo;
    private readonly int _estacionId;
    /// <summary>
    /// Checked first by both the add and save commands. When no delegate is passed, capture is
    /// always allowed.
    /// </summary>
    private readonly Func<bool> _puedeCapturar;
    /// <summary>
    /// Set only at the end of InicializarAsync. Until then, LoteEnvio, DestinoSeleccionado and
    /// RegistrarMovimientoCajas changes write no draft.
    /// </summary>
    private bool _inicializado;
    /// <summary>
    /// True while RecuperarBorradorPendienteAsync fills the fields. It stops the setters from
    /// saving a half-restored draft, and GuardarBorradorActualAsync also returns early while it is
    /// set.
    /// </summary>
    private bool _restaurandoBorrador;

    /// <summary>
    /// A shipping destination: a customer with its key, or a special entry (EsEspecial) that has
    /// only a name.
    /// </summary>
    public sealed record DestinoOption(string Nombre, string? Clave = null, bool EsEspecial = false)
    {
        /// <summary>
        /// The text stored with the shipment and the draft. A customer with key "C01" and name
        /// "Acme" gives "C01 - Acme". A special entry, or one with a blank key, gives just its
        /// name.
        /// </summary>
        public string ValorPersistencia => (!EsEspecial && !string.IsNullOrWhiteSpace(Clave))
            ? $"{Clave} - {Nombre}"
            : Nombre;

        public override string ToString() => ValorPersistencia;
    }

    /// <summary>
    /// Used for both pallet and box tare options; Kg is the tare weight of one unit.
    /// </summary>
    public sealed class TarimaOption
    {
        public int Id { get; init; }
        public string Nombre { get; init; } = "";
        public decimal Kg { get; init; }
        public override string ToString() => Nombre;
    }

    private EmbarquesViewModel.DestinoOption? _destinoSeleccionado;
    private EmbarquesViewModel.TarimaOption? _tarimaSeleccionada;
    private EmbarquesViewModel.TarimaOption? _cajaSeleccionada;
    private int _cajasRecibidas;
    private decimal _pesoBrutoEnVivo;
    private decimal _taraKg;
    private decimal _pesoNeto;
    private decimal _kgRezagaDisponible;
    private decimal _kgEmbarcadoHistorico;
    private EmbarqueItemVm? _lineaSeleccionada;

    public EmbarquesViewModel(
        IEmbarquesService embarques,
        ITaraRepository taraRepo,
        IClienteRepository clienteRepo,
        int estacionId,
        Func<bool>? puedeCapturar = null)
    {
        _embarques = embarques;
        _taraRepo = taraRepo;
        _clienteRepo = clienteRepo;
        _estacionId = estacionId;
        // A null delegate becomes one that always returns true, so the commands never call a null
        // delegate.
        _puedeCapturar = puedeCapturar ?? (() => true);

        Destinos = new();
        TiposTarima = new();
        TiposCaja = new();
        AgregarCommand = new RelayCommand(async () => await AgregarAsync(), PuedeAgregar);
        GuardarCommand = new RelayCommand(async () => await GuardarAsync(), PuedeGuardar);
        NuevoEmbarqueCommand = new RelayCommand(async () => await NuevoEmbarqueAsync());
        RecuperarPendienteCommand = new RelayCommand(async () => await RecuperarPendienteManualAsync());
        SiguientePalletCommand = new RelayCommand(SiguientePallet, () => true);
        EliminarLineaCommand = new RelayCommand(EliminarLinea, () => LineaSeleccionada != null);
        ReimprimirCommand = new RelayCommand(Reimprimir, () => !string.IsNullOrWhiteSpace(ReimprimirLote));

        // Destinos is still empty here, so this sets null. CargarDestinosAsync makes the real
        // selection.
        DestinoSeleccionado = Destinos.FirstOrDefault();
        ResumenOrigenes = "Captura uno o varios lotes origen separados por coma. Usa SL solo cuando la tarima no pueda asociarse a un lote.";

        // Fire-and-forget: catalogs load, then a pending draft is restored or a new shipment is
        // prepared.
        _ = InicializarAsync();
    }

    // ── Colecciones compartidas ───────────────────────────────────────────────
    public ObservableCollection<DestinoOption> Destinos { get; }
    public ObservableCollection<TarimaOption> TiposTarima { get; }
    public ObservableCollection<TarimaOption> TiposCaja { get; }
    /// <summary>
    /// Captured pallet lines of the shipment being built. The summary properties below are computed
    /// from it and are refreshed through RefrescarResumenEmbarque.
    /// </summary>
    public ObservableCollection<EmbarqueItemVm> Intermedia { get; } = new();

    // ── Captura del lote destino ──────────────────────────────────────────────
    private string _loteEnvio = "";
    public string LoteEnvio
    {
        get => _loteEnvio;
        set
        {
            if (SetProperty(ref _loteEnvio, value))
            {
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
                // A header change is persisted to the draft only after start-up, outside a
                // restore, and when at least one line exists.
                if (_inicializado && !_restaurandoBorrador && Intermedia.Any())
                    _ = GuardarBorradorActualAsync();
            }
        }
    }

    public EmbarquesViewModel.DestinoOption? DestinoSeleccionado
    {
        get => _destinoSeleccionado;
        set
        {
            // The manual-weight state is read before the change so the setter can detect a switch
            // from manual to scale weighing.
            var permitePrevio = PermitePesoManual;
            if (SetProperty(ref _destinoSeleccionado, value))
            {
                OnPropertyChanged(nameof(PermitePesoManual));
                OnPropertyChanged(nameof(PesoBrutoSoloLectura));
                OnPropertyChanged(nameof(PesoBrutoTexto));
                AgregarCommand.RaiseCanExecuteChanged();
                GuardarCommand.RaiseCanExecuteChanged();
                // Only a switch from a manual destination to a scale destination asks the view for
                // a fresh scale reading. The gross typed by hand would otherwise stay in place.
                if (permitePrevio && !PermitePesoManual)
                    SolicitarPesoAutomatico?.Invoke();
                if (_inicializado && !_restaurandoBorrador && Intermedia.Any())
                    _ = GuardarBorradorActualAsync();
            }
        }
    }

    private bool _registrarMovimientoCajas = true;
    public bool RegistrarMovimientoCajas
    {
        get => _registrarMovimientoCajas;
        set
        {
            if (SetProperty(ref _registrarMovimientoCajas, value)
                && _inicializado && !_restaurandoBorrador && Intermedia.Any())
                _ = GuardarBorradorActualAsync();
        }
    }

    private string _lotesOrigenTexto = "";
    public string LotesOrigenTexto
    {
        get => _lotesOrigenTexto;
        set
        {
            if (SetProperty(ref _lotesOrigenTexto, value))
            {
                // Updates the parsed-lot hint on every keystroke. This field does not touch the
                // draft, because origins belong to the next line, not to the header.
                ActualizarResumenOrigenes();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public EmbarquesViewModel.TarimaOption? TarimaSeleccionada
    {
        get => _tarimaSeleccionada;
        set
        {
            if (SetProperty(ref _tarimaSeleccionada, value))
            {
                // Tare depends on the pallet type, the box type and the box count, so each of
                // these three setters recomputes tare and net.
                RecalcularTaraYNeto();
                AgregarCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public EmbarquesViewModel.TarimaOption? CajaSeleccionada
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

    private string _pallet = "P1";
    public string Pallet
    {
        get => _pallet;
        // KgEnPalletActual filters lines by the current pallet label, so it must be re-raised
        // whenever the label changes.
        private set { if (SetProperty(ref _pallet, value)) OnPropertyChanged(nameof(KgEnPalletActual)); }
    }

    public decimal PesoBrutoEnVivo
    {
        get => _pesoBrutoEnVivo;
        private set
        {
            // Gross and the formatted text move together, and the net is recomputed from the new
            // gross.
            if (SetProperty(ref _pesoBrutoEnVivo, value))
            {
                OnPropertyChanged(nameof(PesoBrutoTexto));
                RecalcularTaraYNeto();
            }
        }
    }

    // Refleja el peso bruto en tiempo real
    public string PesoBrutoTexto
    {
        get => PesoBrutoEnVivo.ToString("N1");
        set
        {
            // The typed weight is read without group separators first, in the current culture and
            // then invariant, so both decimal separators are accepted: under a decimal comma
            // "537.5" is 537.5, not 5375. Only text that neither reads, such as the grouped
            // "1.234,5" this property shows, is read again with group separators in the same
            // order. Negative values are clamped to 0, and text that cannot be parsed is ignored.
            if (!PermitePesoManual) return;
            if (decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var p)
                || decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out p)
                || decimal.TryParse(value, out p)
                || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out p))
                PesoBrutoEnVivo = p < 0 ? 0 : p;
        }
    }

    /// <summary>
    /// Manual weight applies only to the two special destinations. Every customer destination takes
    /// its weight from the scale via SetPesoDesdeBascula.
    /// </summary>
    public bool PermitePesoManual =>
        string.Equals(DestinoSeleccionado?.Nombre, DestinoDeshidratacion, StringComparison.OrdinalIgnoreCase)
        || string.Equals(DestinoSeleccionado?.Nombre, DestinoMerma, StringComparison.OrdinalIgnoreCase);

    public bool PesoBrutoSoloLectura => !PermitePesoManual;

    public decimal TaraKg
    {
        get => _taraKg;
        private set { SetProperty(ref _taraKg, value); }
    }

    public decimal PesoNeto
    {
        get => _pesoNeto;
        private set { if (SetProperty(ref _pesoNeto, value)) AgregarCommand.RaiseCanExecuteChanged(); }
    }

    // Disponible = total del disponible de rezaga leído de la base.
    public decimal KgRezagaDisponible
    {
        get => _kgRezagaDisponible;
        private set { SetProperty(ref _kgRezagaDisponible, value); }
    }

    public decimal KgEmbarcadoHistorico
    {
        get => _kgEmbarcadoHistorico;
        private set { SetProperty(ref _kgEmbarcadoHistorico, value); }
    }

    private string _resumenOrigenes = "";
    public string ResumenOrigenes
    {
        get => _resumenOrigenes;
        private set { SetProperty(ref _resumenOrigenes, value); }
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

    public EmbarqueItemVm? LineaSeleccionada
    {
        get => _lineaSeleccionada;
        set
        {
            if (SetProperty(ref _lineaSeleccionada, value))
                EliminarLineaCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Global rezaga minus the kilograms of this shipment, never below 0. It is raised after
    /// availability reloads and after line changes.
    /// </summary>
    public decimal KgDisponibleDespuesDeCaptura =>
        Math.Max(0, KgRezagaDisponible - KgTotalesEmbarque);

    /// <summary>
    /// Counts distinct pallet labels ignoring case, so several lines on "P1" and "p1" count as one
    /// pallet.
    /// </summary>
    public int TarimasCapturadas =>
        Intermedia.Select(x => x.Pallet).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    public int PartidasCapturadas => Intermedia.Count;

    /// <summary>
    /// Distinct origin folios across all lines, ignoring case; SL counts as a folio here.
    /// </summary>
    public int LotesOrigenCapturados =>
        Intermedia.SelectMany(x => x.Origenes).Select(x => x.FolioLote)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    public decimal KgTotalesEmbarque => Intermedia.Sum(x => x.PesoKg);

    public int CajasTotalesEmbarque => Intermedia.Sum(x => x.Cajas);

    public decimal KgEnPalletActual =>
        Intermedia.Where(x => string.Equals(x.Pallet, Pallet, StringComparison.OrdinalIgnoreCase))
                  .Sum(x => x.PesoKg);

    public RelayCommand AgregarCommand { get; }
    public RelayCommand GuardarCommand { get; }
    public RelayCommand NuevoEmbarqueCommand { get; }
    public RelayCommand RecuperarPendienteCommand { get; }
    public RelayCommand SiguientePalletCommand { get; }
    public RelayCommand EliminarLineaCommand { get; }
    public RelayCommand ReimprimirCommand { get; }

    public event Action<string>? Notificar;
    public event Action<EmbarqueTicketDto>? TicketGenerado;
    public event Action<string>? ReimpresionSolicitada;
    /// <summary>
    /// El ViewModel pide a la vista una lectura automática de la báscula.
    /// Ocurre al cambiar de un destino con peso manual (deshidratación o merma)
    /// a un destino que toma el peso de la báscula.
    /// </summary>
    public event Action? SolicitarPesoAutomatico;

    /// <summary>
    /// Scale readings are ignored while the destination allows typed weight, so a live reading
    /// cannot overwrite a hand-entered gross.
    /// </summary>
    public void SetPesoDesdeBascula(decimal peso)
    {
        if (PermitePesoManual) return;
        PesoBrutoEnVivo = peso;
    }

    // ── Lógica de negocio ─────────────────────────────────────────────────────

    private async Task InicializarAsync()
    {
        // Destinations load before the draft is restored, because BuscarDestino can only match the
        // draft's destination against a filled list.
        await CargarDestinosAsync();
        await CargarTarasAsync();
        var restaurado = await RecuperarBorradorPendienteAsync();
        if (!restaurado)
            await NuevoEmbarqueAsync(eliminarBorradorPendiente: false);
        _inicializado = true;
    }

    public async Task CargarTarasAsync()
    {
        // Selections are remembered by name so they survive the reload when the same descriptions
        // come back.
        var tarimaActual = TarimaSeleccionada?.Nombre;
        var cajaActual = CajaSeleccionada?.Nombre;
        try
        {
            // Both lists are fetched before either collection is cleared. If a fetch throws, the
            // previous options stay in place and the catch only adds defaults to an empty list.
            var tarimas = await _taraRepo.ObtenerActivasPorTipoAsync("Tarima");
            var cajas = await _taraRepo.ObtenerActivasPorTipoAsync("Caja");
            TiposTarima.Clear();
            foreach (var item in tarimas)
                TiposTarima.Add(new TarimaOption { Id = item.TaraId, Nombre = item.Descripcion, Kg = item.PesoKg });
            TiposCaja.Clear();
            foreach (var item in cajas)
                TiposCaja.Add(new TarimaOption { Id = item.TaraId, Nombre = item.Descripcion, Kg = item.PesoKg });
            // Fallback tare options with fixed weights (13.5 kg pallet, 1.5 kg box) keep a tare
            // available when the catalog returns no rows.
            if (TiposTarima.Count == 0)
                TiposTarima.Add(new TarimaOption { Id = 0, Nombre = "Tarima 1 (13.50 kg)", Kg = 13.5m });
            if (TiposCaja.Count == 0)
                TiposCaja.Add(new TarimaOption { Id = 0, Nombre = "Caja estandar (1.50 kg)", Kg = 1.5m });
            // Keeps the previous choice if a same-named option exists, otherwise takes the first
            // one. The setters also recompute tare.
            TarimaSeleccionada = TiposTarima.FirstOrDefault(x => x.Nombre == tarimaActual) ?? TiposTarima.FirstOrDefault();
            CajaSeleccionada = TiposCaja.FirstOrDefault(x => x.Nombre == cajaActual) ?? TiposCaja.FirstOrDefault();
            RecalcularTaraYNeto();
        }
        catch (Exception ex)
        {
            if (TiposTarima.Count == 0)
                TiposTarima.Add(new TarimaOption { Id = 0, Nombre = "Tarima 1 (13.50 kg)", Kg = 13.5m });
            if (TiposCaja.Count == 0)
                TiposCaja.Add(new TarimaOption { Id = 0, Nombre = "Caja estandar (1.50 kg)", Kg = 1.5m });
            TarimaSeleccionada = TiposTarima.FirstOrDefault(x => x.Nombre == tarimaActual) ?? TiposTarima.FirstOrDefault();
            CajaSeleccionada = TiposCaja.FirstOrDefault(x => x.Nombre == cajaActual) ?? TiposCaja.FirstOrDefault();
            RecalcularTaraYNeto();
            Notificar?.Invoke($"No fue posible cargar las taras de embarque: {ex.Message}");
        }
    }

    public async Task CargarDestinosAsync()
    {
        // The current choice is compared by its persisted text, so a customer is found again after
        // a reload even though the records are new objects.
        var destinoActual = DestinoSeleccionado?.ValorPersistencia ?? "";
        try
        {
            var clientes = (await _clienteRepo.ObtenerActivosAsync())
                .OrderBy(x => x.NombreCliente)
                .ThenBy(x => x.ClaveCliente)
                .Select(x => new DestinoOption(x.NombreCliente, x.ClaveCliente))
                .ToList();

            Destinos.Clear();
            foreach (var item in clientes)
                Destinos.Add(item);
            // Special destinations always come after the customers, which are sorted by name, then
            // key.
            Destinos.Add(new DestinoOption(DestinoDeshidratacion, EsEspecial: true));
            Destinos.Add(new DestinoOption(DestinoMerma, EsEspecial: true));

            // Selection falls back from the previous choice to the first customer, then to the
            // first entry, which is a special one when no customers exist.
            DestinoSeleccionado = Destinos.FirstOrDefault(x => string.Equals(x.ValorPersistencia, destinoActual, StringComparison.OrdinalIgnoreCase))
                ?? Destinos.FirstOrDefault(x => !x.EsEspecial)
                ?? Destinos.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Without customers only the special entries remain. Selecting the first one puts the
            // screen in manual-weight mode.
            Destinos.Clear();
            Destinos.Add(new DestinoOption(DestinoDeshidratacion, EsEspecial: true));
            Destinos.Add(new DestinoOption(DestinoMerma, EsEspecial: true));
            DestinoSeleccionado = Destinos.FirstOrDefault();
            Notificar?.Invoke($"No fue posible cargar los clientes de embarque: {ex.Message}");
        }
    }

    private async Task NuevoEmbarqueAsync(bool eliminarBorradorPendiente = true)
    {
        if (eliminarBorradorPendiente)
        {
            try
            {
                // The draft is identified by station and the folio still in LoteEnvio, so this
                // runs before the folio is replaced below. A failure is reported and the reset
                // continues.
                await _embarques.BorrarBorradorAsync(_estacionId, LoteEnvio);
            }
            catch (Exception ex)
            {
                Notificar?.Invoke($"No fue posible limpiar el borrador pendiente: {ex.Message}");
            }
        }

        // Lines are cleared first, so the setters below find Intermedia empty and do not write a
        // draft for a shipment that is being discarded.
        Intermedia.Clear();
        Pallet = "P1";
        CajasRecibidas = 0;
        PesoBrutoEnVivo = 0;
        DestinoSeleccionado = Destinos.FirstOrDefault(x => !x.EsEspecial) ?? Destinos.FirstOrDefault();
        RegistrarMovimientoCajas = true;
        LotesOrigenTexto = "";
        LineaSeleccionada = null;

        try
        {
            // A new folio is requested with the "R" argument. If this or the availability load
            // fails, the folio is left blank, which disables adding and saving until a new
            // shipment succeeds.
            LoteEnvio = await _embarques.ObtenerSiguienteFolioAsync("R");
            await RecargarDisponibilidadGlobalAsync();
        }
        catch (Exception ex)
        {
            LoteEnvio = "";
            Notificar?.Invoke($"No fue posible preparar el embarque: {ex.Message}");
        }

        // Hint, tare and net, and the summary counters are refreshed for the now empty shipment.
        ActualizarResumenOrigenes();
        RecalcularTaraYNeto();
        RefrescarResumenEmbarque();
    }

    private async Task<bool> RecuperarBorradorPendienteAsync()
    {
        try
        {
            var borrador = await _embarques.ObtenerBorradorPendienteAsync(_estacionId);
            // A draft with no lines counts as nothing to restore, and the caller starts a new
            // shipment instead.
            if (borrador == null || borrador.Detalles.Count == 0)
                return false;

            // Cleared in finally, so draft saving resumes even when restoring throws.
            _restaurandoBorrador = true;
            Intermedia.Clear();
            LoteEnvio = borrador.FolioEmbarque;
            // Keeps the current destination if the draft's stored value no longer matches any
            // option.
            DestinoSeleccionado = BuscarDestino(borrador.Destino) ?? DestinoSeleccionado;
            RegistrarMovimientoCajas = borrador.RegistrarMovimientoCajas;

            foreach (var detalle in borrador.Detalles)
            {
                // Each stored detail is rebuilt as a line, including its per-lot origin weights,
                // which the draft keeps (see conservarPesoOrigen).
                Intermedia.Add(new EmbarqueItemVm
                {
                    LoteEnvio        = borrador.FolioEmbarque,
                    LotesOrigenTexto = detalle.LotesOrigenTexto,
                    Pallet           = detalle.Pallet,
                    CajaId           = detalle.CajaId,
                    PesoKg           = detalle.PesoKg,
                    Cajas            = detalle.Cajas,
                    TaraKg           = detalle.TaraKg,
                    PesoBrutoKg      = detalle.PesoBrutoKg,
                    TarimaKg         = detalle.TarimaKg,
                    Origenes         = detalle.Origenes.Select(x => new EmbarqueOrigenItemVm
                    {
                        FolioLote = x.FolioLote,
                        PesoKg = x.PesoKg
                    }).ToList()
                });
            }

            // The next pallet label is derived from the restored labels, so new lines do not reuse
            // a captured pallet.
            Pallet = PalletService.CalcularPalletSiguiente(Intermedia.Select(x => x.Pallet));
            CajasRecibidas = 0;
            PesoBrutoEnVivo = 0;
            LotesOrigenTexto = "";
            LineaSeleccionada = null;

            // Availability is reloaded after the lines exist, so KgDisponibleDespuesDeCaptura
            // reflects the restored captures.
            await RecargarDisponibilidadGlobalAsync();
            ActualizarResumenOrigenes();
            RecalcularTaraYNeto();
            RefrescarResumenEmbarque();
            Notificar?.Invoke($"Se recupero un borrador pendiente del embarque {borrador.FolioEmbarque}.");
            return true;
        }
        catch (Exception ex)
        {
            Notificar?.Invoke($"No fue posible recuperar el borrador de embarque: {ex.Message}");
            return false;
        }
        finally
        {
            _restaurandoBorrador = false;
        }
    }

    private async Task RecuperarPendienteManualAsync()
    {
        var restaurado = await RecuperarBorradorPendienteAsync();
        if (!restaurado)
            Notificar?.Invoke("No hay embarques pendientes para recuperar en esta estacion.");
    }

    private EmbarquesViewModel.DestinoOption? BuscarDestino(string? destino)
    {
        // Blank or null input returns null. The value is matched first against the full persisted
        // text, then against the bare name, which covers special destinations and values stored
        // without a key.
        var valor = (destino ?? "").Trim();
        if (string.IsNullOrWhiteSpace(valor))
            return null;

        return Destinos.FirstOrDefault(x => string.Equals(x.ValorPersistencia, valor, StringComparison.OrdinalIgnoreCase))
            ?? Destinos.FirstOrDefault(x => string.Equals(x.Nombre, valor, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: a 13.5 kg pallet plus 40 boxes of 1.5 kg gives 73.5 kg tare; a gross of 600 gives a
    /// net of 526.5. A negative box count counts as 0, and a net below 0 becomes 0.
    /// </summary>
    private void RecalcularTaraYNeto()
    {
        var tarima = TarimaSeleccionada?.Kg ?? 0m;
        var caja = CajaSeleccionada?.Kg ?? 0m;
        var cajas = Math.Max(0, CajasRecibidas);
        TaraKg = tarima + (cajas * caja);
        var neto = PesoBrutoEnVivo - TaraKg;
        PesoNeto = neto < 0 ? 0 : neto;
    }

    /// <summary>
    /// Besides the capture gate, a line needs a folio, a destination, positive net, at least one
    /// box and at least one parsed origin lot.
    /// </summary>
    private bool PuedeAgregar() =>
        _puedeCapturar()
        && !string.IsNullOrWhiteSpace(LoteEnvio)
        && DestinoSeleccionado != null
        && PesoNeto > 0m
        && CajasRecibidas > 0
        && ParsearLotesOrigen(LotesOrigenTexto).Count > 0;

    private async Task AgregarAsync()
    {
        // Parsing again here because the command can run without a fresh CanExecute check.
        var lotesOrigen = ParsearLotesOrigen(LotesOrigenTexto);
        if (lotesOrigen.Count == 0)
        {
            Notificar?.Invoke("Captura al menos un lote origen para la tarima.");
            return;
        }

        // SL may be used only alone: "SL" passes, while "SL, L10" is rejected.
        var esSalidaLibre = EsSalidaLibre(lotesOrigen);
        if (lotesOrigen.Any(EsLoteSalidaLibre) && !esSalidaLibre)
        {
            Notificar?.Invoke("Cuando uses SL, debe capturarse sola como lote origen de la tarima.");
            return;
        }

        IReadOnlyCollection<EmbarqueLoteDisponibilidadDto> asignaciones;
        if (esSalidaLibre)
        {
            // An SL line skips the existence and availability checks and takes its whole net
            // weight as a single origin.
            asignaciones = new[]
            {
                new EmbarqueLoteDisponibilidadDto
                {
                    FolioLote = LoteSalidaLibre,
                    KgDisponible = PesoNeto,
                    KgEmbarcado = PesoNeto
                }
            };
        }
        else
        {
            // Every listed lot must exist before any availability is read; unknown folios are
            // listed and the line is not added.
            var inexistentes = await _embarques.ObtenerLotesOrigenInexistentesAsync(lotesOrigen);
            if (inexistentes.Count > 0)
            {
                Notificar?.Invoke($"Estos lotes origen no existen en la tabla de lotes: {string.Join(", ", inexistentes)}.");
                return;
            }

            var disponibilidadDb = await _embarques.ObtenerDisponibilidadPorLotesAsync(lotesOrigen);
            var disponibilidad = lotesOrigen
                .Select(folio =>
                {
                    // A lot missing from the availability result counts as 0 kg. The kilograms
                    // already assigned to that lot by earlier lines of this shipment are
                    // subtracted, floored at 0. Example: 500 kg in the database minus 120 kg
                    // already captured leaves 380 kg.
                    var kgDisponibleDb = disponibilidadDb.FirstOrDefault(x => string.Equals(x.FolioLote, folio, StringComparison.OrdinalIgnoreCase))?.KgDisponible ?? 0m;
                    var kgCapturadoEnEmbarque = Intermedia
                        .SelectMany(x => x.Origenes)
                        .Where(x => string.Equals(x.FolioLote, folio, StringComparison.OrdinalIgnoreCase))
                        .Sum(x => x.PesoKg);
                    return new EmbarqueLoteDisponibilidadDto
                    {
                        FolioLote = folio,
                        KgDisponible = Math.Max(0m, kgDisponibleDb - kgCapturadoEnEmbarque)
                    };
                })
                .ToList();

            var kgDisponibleTotal = disponibilidad.Sum(x => x.KgDisponible);
            // A 0.05 kg tolerance lets a pallet slightly over the summed availability through, to
            // absorb scale rounding.
            if (PesoNeto > kgDisponibleTotal + 0.05m)
            {
                Notificar?.Invoke($"La tarima excede la rezaga disponible de los lotes seleccionados. Disponible: {kgDisponibleTotal:N3} kg.");
                return;
            }

            // An empty result means the weight could not be fully split among the lots, so the
            // line is not added.
            asignaciones = ProrratearPeso(PesoNeto, disponibilidad);
            if (asignaciones.Count == 0)
            {
                Notificar?.Invoke("No fue posible prorratear la tarima con la disponibilidad actual de los lotes seleccionados.");
                return;
            }
        }

        // The line keeps gross, tare, net and box data as shown now. Origin weights come from the
        // split, whose sum equals the net.
        var item = new EmbarqueItemVm
        {
            LoteEnvio  = LoteEnvio.Trim(),
            LotesOrigenTexto = string.Join(", ", lotesOrigen),
            Pallet     = Pallet.Trim(),
            CajaId     = CajaSeleccionada?.Id ?? 0,
            PesoKg     = PesoNeto,
            Cajas      = Math.Max(0, CajasRecibidas),
            TaraKg     = TaraKg,
            PesoBrutoKg = PesoBrutoEnVivo,
            TarimaKg   = TarimaSeleccionada?.Kg ?? 0m,
            Origenes   = asignaciones.Select(x => new EmbarqueOrigenItemVm
            {
                FolioLote = x.FolioLote,
                PesoKg = x.KgEmbarcado
            }).ToList()
        };

        Intermedia.Add(item);
        // The draft is saved before the capture fields are reset, so a line is persisted as soon
        // as it is added.
        await GuardarBorradorActualAsync();
        // Moves to the next pallet label, so each added line goes on its own pallet unless the
        // user changes that.
        SiguientePallet();
        CajasRecibidas = 0;
        PesoBrutoEnVivo = 0;
        LotesOrigenTexto = "";
        ActualizarResumenOrigenes();
        RecalcularTaraYNeto();
        RefrescarResumenEmbarque();
    }

    private void SiguientePallet()
    {
        // The label is computed by PalletService from the labels already captured. With no lines
        // captured, what it returns depends on that service.
        Pallet = PalletService.CalcularPalletSiguiente(Intermedia.Select(x => x.Pallet));
        RefrescarResumenEmbarque();
    }

    /// <summary>
    /// Saving needs only a folio, a destination and at least one line; the per-line checks were
    /// made when each line was added.
    /// </summary>
    private bool PuedeGuardar() =>
        _puedeCapturar()
        && !string.IsNullOrWhiteSpace(LoteEnvio)
        && DestinoSeleccionado != null
        && Intermedia.Any();

    private async Task GuardarAsync()
    {
        try
        {
            // Global availability is refreshed before the lines are built and sent, and an
            // exception here aborts the save.
            await RecargarDisponibilidadGlobalAsync();
            var detalles = ConstruirDetallesParaGuardar();
            // The final save sends every origin weight as 0 (conservarPesoOrigen is false). Only
            // drafts carry the split weights.
            await _embarques.GuardarAsync(LoteEnvio.Trim(), DestinoSeleccionado?.ValorPersistencia ?? "", _estacionId, RegistrarMovimientoCajas, detalles);
            var ticket = await _embarques.ObtenerTicketAsync(LoteEnvio.Trim());
            if (ticket != null)
                TicketGenerado?.Invoke(ticket);

            Notificar?.Invoke("Embarque guardado correctamente.");
            // The next shipment starts without the draft-deletion step that NuevoEmbarqueCommand
            // performs.
            await NuevoEmbarqueAsync(eliminarBorradorPendiente: false);
        }
        catch (Exception ex)
        {
            // On any failure the lines, folio and fields stay as they were, so the user can retry
            // the save.
            Notificar?.Invoke(ex.Message);
        }
    }

    private async Task GuardarBorradorActualAsync()
    {
        // Covers the unawaited calls from the setters, which may still run while a restore sets
        // fields.
        if (_restaurandoBorrador)
            return;

        try
        {
            // A shipment with no lines has no draft to keep, so the stored draft for this station
            // and folio is removed instead.
            if (!Intermedia.Any())
            {
                await _embarques.BorrarBorradorAsync(_estacionId, LoteEnvio);
                return;
            }

            // Drafts keep the per-lot weights so that a restore can rebuild each line's split
            // exactly.
            var detalles = ConstruirDetallesParaGuardar(conservarPesoOrigen: true);
            await _embarques.GuardarBorradorAsync(
                LoteEnvio.Trim(),
                DestinoSeleccionado?.ValorPersistencia ?? "",
                _estacionId,
                RegistrarMovimientoCajas,
                detalles);
        }
        catch (Exception ex)
        {
            Notificar?.Invoke($"No fue posible guardar el borrador del embarque: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps each captured line to a persisted detail with the current trimmed folio. Origin weights
    /// are kept only for drafts and set to 0 otherwise.
    /// </summary>
    private System.Collections.Generic.List<EmbarqueDetalle> ConstruirDetallesParaGuardar(bool conservarPesoOrigen = false) =>
        Intermedia.Select(x => new EmbarqueDetalle
        {
            LoteEnvio   = LoteEnvio.Trim(),
            LotesOrigenTexto = x.LotesOrigenTexto,
            Pallet      = x.Pallet,
            CajaId      = x.CajaId,
            PesoKg      = x.PesoKg,
            Cajas       = x.Cajas,
            TaraKg      = x.TaraKg,
            PesoBrutoKg = x.PesoBrutoKg,
            TarimaKg    = x.TarimaKg,
            Origenes    = x.Origenes.Select(o => new EmbarqueOrigenDetalle
            {
                FolioLote = o.FolioLote,
                PesoKg = conservarPesoOrigen ? o.PesoKg : 0m
            }).ToList()
        }).ToList();

    /// <summary>
    /// Removes the selected line without logging a cause. The draft update is not awaited, so its
    /// errors arrive through Notificar.
    /// </summary>
    private void EliminarLinea()
    {
        if (LineaSeleccionada == null) return;
        Intermedia.Remove(LineaSeleccionada);
        LineaSeleccionada = null;
        RefrescarResumenEmbarque();
        _ = GuardarBorradorActualAsync();
    }

    public Task<List<CausaBorradoDto>> ObtenerCausasAsync()
        => _embarques.ObtenerCausasBorradoAsync();

    public async Task EliminarLineaAntesDeGuardarAsync(EmbarqueItemVm item, int causaId)
    {
        // The OS account name of the current process is recorded as the user in the log entry.
        var usuario = Environment.UserName;
        // The log entry is written before the line is removed. If the call throws, the exception
        // reaches the caller and the line stays in place.
        await _embarques.InsertarSupLogAsync(
            item.LoteEnvio, _estacionId, item.Pallet,
            item.PesoKg, item.TaraKg, item.Cajas, causaId, usuario,
            item.LotesOrigenTexto);
        Intermedia.Remove(item);
        LineaSeleccionada = null;
        RefrescarResumenEmbarque();
        await GuardarBorradorActualAsync();
    }

    /// <summary>
    /// Exceptions are not caught here. Each caller handles them: the new-shipment and save paths
    /// notify, and the restore path reports through its catch.
    /// </summary>
    private async Task RecargarDisponibilidadGlobalAsync()
    {
        var disponibilidad = await _embarques.ObtenerDisponibilidadGlobalAsync();
        KgRezagaDisponible = disponibilidad.KgDisponible;
        KgEmbarcadoHistorico = disponibilidad.KgEmbarcado;
        // KgDisponibleDespuesDeCaptura es derivada (KgRezaga - captura actual); se notifica el cambio.
        OnPropertyChanged(nameof(KgDisponibleDespuesDeCaptura));
    }

    /// <summary>
    /// Three hint texts: the capture instructions when no lots are parsed, a warning for a lone SL,
    /// and otherwise the count and the list of parsed lots.
    /// </summary>
    private void ActualizarResumenOrigenes()
    {
        var lotes = ParsearLotesOrigen(LotesOrigenTexto);
        ResumenOrigenes = lotes.Count == 0
            ? "Captura uno o varios lotes origen separados por coma. Usa SL solo cuando la tarima no pueda asociarse a un lote."
            : EsSalidaLibre(lotes)
                ? "Tarima marcada como SL: se guardará sin lote asociado y no contará para las tarjetas del dashboard."
                : $"{lotes.Count} lote(s) origen capturados para esta tarima: {string.Join(", ", lotes)}.";
    }

    /// <summary>
    /// The summary properties are computed from Intermedia and Pallet, and nothing raises their
    /// change events by itself, so this must run after any change to the line list.
    /// </summary>
    private void RefrescarResumenEmbarque()
    {
        OnPropertyChanged(nameof(TarimasCapturadas));
        OnPropertyChanged(nameof(PartidasCapturadas));
        OnPropertyChanged(nameof(LotesOrigenCapturados));
        OnPropertyChanged(nameof(KgTotalesEmbarque));
        OnPropertyChanged(nameof(CajasTotalesEmbarque));
        OnPropertyChanged(nameof(KgEnPalletActual));
        OnPropertyChanged(nameof(KgDisponibleDespuesDeCaptura));
        GuardarCommand.RaiseCanExecuteChanged();
        AgregarCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Trims the folio and passes it to the view through ReimpresionSolicitada; blank text raises
    /// nothing.
    /// </summary>
    private void Reimprimir()
    {
        var lote = (ReimprimirLote ?? "").Trim();
        if (string.IsNullOrWhiteSpace(lote)) return;
        ReimpresionSolicitada?.Invoke(lote);
    }

    /// <summary>
    /// Splits on comma, semicolon, plus and line breaks, trims, writes any case of "sl" as "SL",
    /// and removes case-insensitive duplicates, keeping the first spelling. Example: "L10, l10; sl"
    /// gives ["L10", "SL"]. Null or blank text gives an empty list.
    /// </summary>
    private static List<string> ParsearLotesOrigen(string? texto)
    {
        return (texto ?? "")
            .Split([',', ';', '+', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(NormalizarLoteOrigen)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// True only for a one-element list whose element is SL in any case.
    /// </summary>
    private static bool EsSalidaLibre(IReadOnlyCollection<string> lotes) =>
        lotes.Count == 1 && lotes.Any(EsLoteSalidaLibre);

    private static bool EsLoteSalidaLibre(string? lote) =>
        string.Equals((lote ?? "").Trim(), LoteSalidaLibre, StringComparison.OrdinalIgnoreCase);

    private static string NormalizarLoteOrigen(string lote) =>
        EsLoteSalidaLibre(lote) ? LoteSalidaLibre : lote.Trim();

    /// <summary>
    /// Splits the pallet's net weight across lots in proportion to each lot's availability, in
    /// whole grams, and returns the kilograms taken from each lot in KgEmbarcado.
    /// </summary>
    private static List<EmbarqueLoteDisponibilidadDto> ProrratearPeso(
        decimal kgTarima,
        IReadOnlyList<EmbarqueLoteDisponibilidadDto> disponibilidades)
    {
        // Works on copies that skip null entries and lots with nothing available, so the caller's
        // objects are not changed.
        var candidatos = (disponibilidades ?? Array.Empty<EmbarqueLoteDisponibilidadDto>())
            .Where(x => x != null && x.KgDisponible > 0m)
            .Select(x => new EmbarqueLoteDisponibilidadDto
            {
                FolioLote = x.FolioLote,
                KgDisponible = x.KgDisponible
            })
            .ToList();

        var totalDisponible = candidatos.Sum(x => x.KgDisponible);
        // The same 0.05 kg tolerance as in AgregarAsync, so a pallet slightly over the available
        // total still gets split. Any excess then becomes a remainder that the fallback below
        // places within that same tolerance.
        if (kgTarima <= 0m || totalDisponible <= 0m || kgTarima > totalDisponible + 0.05m)
            return new List<EmbarqueLoteDisponibilidadDto>();

        // Exacto is the unrounded proportional share. Example: 10 kg over lots A (20 kg) and B (10
        // kg) gives A 6.6667 and B 3.3333.
        var calculos = candidatos.Select(x => new
        {
            x.FolioLote,
            x.KgDisponible,
            Exacto = kgTarima * (x.KgDisponible / totalDisponible)
        }).ToList();

        // Each share is truncated to whole grams and capped at the lot's availability. In the
        // example this gives A 6.666 and B 3.333, which is 9.999 in total.
        var resultado = calculos.Select(x => new EmbarqueLoteDisponibilidadDto
        {
            FolioLote = x.FolioLote,
            KgDisponible = x.KgDisponible,
            KgEmbarcado = Math.Min(x.KgDisponible, Math.Floor(x.Exacto * 1000m) / 1000m)
        }).ToList();

        // The grams still unassigned after truncation, here 0.001, rounded to 3 decimals so
        // decimal residue does not leave a false remainder.
        var restante = Math.Round(kgTarima - resultado.Sum(x => x.KgEmbarcado), 3, MidpointRounding.AwayFromZero);
        // The remainder goes out 1 g at a time, first to the lots that lost the largest fraction
        // to truncation, with ties broken by folio. In the example A lost 0.00067 and B 0.00033,
        // so A becomes 6.667 and the total is exactly 10.
        foreach (var item in calculos.OrderByDescending(x => x.Exacto - (Math.Floor(x.Exacto * 1000m) / 1000m)).ThenBy(x => x.FolioLote, StringComparer.OrdinalIgnoreCase))
        {
            if (restante <= 0m)
                break;

            var salida = resultado.First(x => string.Equals(x.FolioLote, item.FolioLote, StringComparison.OrdinalIgnoreCase));
            var capacidad = Math.Round(salida.KgDisponible - salida.KgEmbarcado, 3, MidpointRounding.AwayFromZero);
            if (capacidad <= 0m)
                continue;

            // Each lot gets at most one extra gram and never more than its remaining room. Without
            // capping, truncation loses less than 1 g per lot, so one pass places the whole
            // remainder.
            var incremento = Math.Min(restante, Math.Min(0.001m, capacidad));
            salida.KgEmbarcado = Math.Round(salida.KgEmbarcado + incremento, 3, MidpointRounding.AwayFromZero);
            restante = Math.Round(restante - incremento, 3, MidpointRounding.AwayFromZero);
        }

        // Fallback for grams the per-gram pass could not place. Example: 10.03 kg on a single 10
        // kg lot leaves 0.03 kg; that lot's room is 0, which is at least 0.03 - 0.05, so it takes
        // the 0.03 kg and ends at 10.03 kg, above its availability by less than the tolerance.
        if (restante > 0m)
        {
            // Fallback for what the per-gram pass could not place, for example when capped lots
            // had no room. The last lot that can take the whole remainder absorbs it, with the
            // 0.05 kg tolerance as slack, so a pallet up to 0.05 kg over the total is placed.
            var ajuste = resultado.LastOrDefault(x => x.KgDisponible - x.KgEmbarcado >= restante - 0.05m);
            if (ajuste != null)
            {
                ajuste.KgEmbarcado = Math.Round(ajuste.KgEmbarcado + restante, 3, MidpointRounding.AwayFromZero);
                restante = 0m;
            }
        }

        // Any unplaced remainder returns an empty list, which AgregarAsync reports as a failed
        // split. Lots that received nothing are left out of the result.
        return restante > 0m
            ? new List<EmbarqueLoteDisponibilidadDto>()
            : resultado
                .Where(x => x.KgEmbarcado > 0m)
                .Select(x => new EmbarqueLoteDisponibilidadDto
                {
                    FolioLote = x.FolioLote,
                    KgDisponible = x.KgDisponible,
                    KgEmbarcado = x.KgEmbarcado
                })
                .ToList();
    }
}
