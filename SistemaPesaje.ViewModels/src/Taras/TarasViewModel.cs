/*
 * Backs a screen that maintains five catalogs: pallet taras (only those whose TipoTara is
 * "Tarima"), boxes, mango types, clients and deletion causes. Each has its own list, selected
 * item, edit form and New, Save and Delete commands. Picking an item copies it into a fresh form,
 * and Save inserts when nothing is selected or otherwise updates the selected id. Each successful
 * save or delete reloads all five lists through CargarAsync, which also resets every form and
 * clears every selection. Messages and confirmations go out through the Notificar and Confirmar
 * events, and CatalogoActualizado follows only tara, box, mango-type and client changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Taras;

public sealed class TarasViewModel : ViewModelBase
{
    private readonly ITaraRepository _taraRepo;
    private readonly ICajaRepository _cajaRepo;
    private readonly ITipoMangoRepository _tipoMangoRepo;
    private readonly IClienteRepository _clienteRepo;
    private readonly ICausaBorradoRepository _causaRepo;

    /// <summary>
    /// Filled only with taras whose TipoTara equals "Tarima" ignoring case, so "tarima" and
    /// "TARIMA" appear and any other type from the same repository does not.
    /// </summary>
    public ObservableCollection<TaraCatalogo> Lista { get; } = [];
    public ObservableCollection<CajaCatalogo> ListaCajas { get; } = [];
    public ObservableCollection<TipoMangoCatalogo> ListaTiposMango { get; } = [];
    public ObservableCollection<ClienteCatalogo> ListaClientes { get; } = [];
public ObservableCollection<CausaBorradoCatalogo> ListaCausasBorrado { get; } = [];
    /// <summary>
    /// Fixed choices for a box category; NuevoCajaAsync starts new boxes on "Obvato".
    /// </summary>
    public ObservableCollection<string> CategoriasCaja { get; } = ["Obvato", "Proveedor"];

    /// <summary>
    /// These forms are never null. Selecting an item or starting a new one replaces the whole
    /// instance rather than editing it, so views must rebind to the property, and the save-gating
    /// handler must be attached to each new instance.
    /// </summary>
    private TaraFormVm _form = new();
    private CajaFormVm _cajaForm = new();
    private TipoMangoFormVm _tipoMangoForm = new();
    private ClienteFormVm _clienteForm = new();
    private CausaBorradoFormVm _causaForm = new();
    /// <summary>
    /// A null selection means the matching form describes a new record; a non-null one makes Save
    /// update that record's id and enables Delete.
    /// </summary>
    private TaraCatalogo? _seleccionado;
    private CajaCatalogo? _cajaSeleccionada;
    private TipoMangoCatalogo? _tipoMangoSeleccionado;
    private ClienteCatalogo? _clienteSeleccionado;
    private CausaBorradoCatalogo? _causaSeleccionada;

    /// <summary>
    /// Confirmar must return true for a delete to go ahead; with no subscriber, the ?? false in
    /// each delete method treats it as a refusal.
    /// </summary>
    public event Action<string>? Notificar;
    public event Func<string, bool>? Confirmar;
    public event Action? CatalogoActualizado;

    public RelayCommand NuevoCommand { get; }
    public RelayCommand GuardarCommand { get; }
    public RelayCommand EliminarCommand { get; }
    public RelayCommand NuevoCajaCommand { get; }
    public RelayCommand GuardarCajaCommand { get; }
    public RelayCommand EliminarCajaCommand { get; }
    public RelayCommand NuevoTipoMangoCommand { get; }
    public RelayCommand GuardarTipoMangoCommand { get; }
    public RelayCommand EliminarTipoMangoCommand { get; }
    public RelayCommand NuevoClienteCommand { get; }
    public RelayCommand GuardarClienteCommand { get; }
    public RelayCommand EliminarClienteCommand { get; }
    public RelayCommand NuevoCausaCommand { get; }
    public RelayCommand GuardarCausaCommand { get; }
    public RelayCommand EliminarCausaCommand { get; }

    public TarasViewModel(
        ITaraRepository taraRepo,
        ICajaRepository cajaRepo,
        ITipoMangoRepository tipoMangoRepo,
        IClienteRepository clienteRepo,
        ICausaBorradoRepository causaRepo)
    {
        _taraRepo = taraRepo;
        _cajaRepo = cajaRepo;
        _tipoMangoRepo = tipoMangoRepo;
        _clienteRepo = clienteRepo;
        _causaRepo = causaRepo;

        // Nuevo commands get no predicate, while each Guardar and Eliminar command is gated by its
        // Puede method. Those are re-evaluated only when the code calls RaiseCanExecuteChanged,
        // which is why every selection change, form replacement and form edit raises it.
        NuevoCommand = new RelayCommand(async () => await NuevoAsync(), null);
        GuardarCommand = new RelayCommand(async () => await GuardarAsync(), PuedeGuardar);
        EliminarCommand = new RelayCommand(async () => await EliminarAsync(), PuedeEliminar);

        NuevoCajaCommand = new RelayCommand(async () => await NuevoCajaAsync(), null);
        GuardarCajaCommand = new RelayCommand(async () => await GuardarCajaAsync(), PuedeGuardarCaja);
        EliminarCajaCommand = new RelayCommand(async () => await EliminarCajaAsync(), PuedeEliminarCaja);

        NuevoTipoMangoCommand = new RelayCommand(async () => await NuevoTipoMangoAsync(), null);
        GuardarTipoMangoCommand = new RelayCommand(async () => await GuardarTipoMangoAsync(), PuedeGuardarTipoMango);
        EliminarTipoMangoCommand = new RelayCommand(async () => await EliminarTipoMangoAsync(), PuedeEliminarTipoMango);

        NuevoClienteCommand = new RelayCommand(async () => await NuevoClienteAsync(), null);
        GuardarClienteCommand = new RelayCommand(async () => await GuardarClienteAsync(), PuedeGuardarCliente);
        EliminarClienteCommand = new RelayCommand(async () => await EliminarClienteAsync(), PuedeEliminarCliente);

        NuevoCausaCommand = new RelayCommand(async () => await NuevoCausaAsync(), null);
        GuardarCausaCommand = new RelayCommand(async () => await GuardarCausaAsync(), PuedeGuardarCausa);
        EliminarCausaCommand = new RelayCommand(async () => await EliminarCausaAsync(), PuedeEliminarCausa);

        // Fire-and-forget initial load: the constructor returns before the lists are filled, and
        // CargarAsync reports a repository failure through Notificar.
        _ = CargarAsync();
    }

    /// <summary>
    /// Each list is cleared and refilled in turn, awaiting one repository at a time. If a
    /// repository throws, its list is already empty, later lists keep their old contents, and the
    /// forms are not reset. The error then reaches the user only as a Notificar message.
    /// </summary>
    private async Task CargarAsync()
    {
        try
        {
            Lista.Clear();
            var tarimas = await _taraRepo.ObtenerTodosAsync();

            foreach (var item in tarimas.Where(x =>
                         string.Equals(x.TipoTara, "Tarima", StringComparison.OrdinalIgnoreCase)))
            {
                Lista.Add(item);
            }

            ListaCajas.Clear();
            var cajas = await _cajaRepo.ObtenerTodasAsync();
            foreach (var item in cajas)
            {
                ListaCajas.Add(item);
            }

            ListaTiposMango.Clear();
            var tipos = await _tipoMangoRepo.ObtenerTodosAsync();
            foreach (var item in tipos)
            {
                ListaTiposMango.Add(item);
            }

            ListaClientes.Clear();
            var clientes = await _clienteRepo.ObtenerTodosAsync();
            foreach (var item in clientes)
            {
                ListaClientes.Add(item);
            }

            ListaCausasBorrado.Clear();
            var causas = await _causaRepo.ObtenerTodosAsync();
            foreach (var item in causas)
            {
                ListaCausasBorrado.Add(item);
            }

            // Resetting runs last, so after a load every selection is null and every form is
            // blank; a save or delete therefore leaves nothing selected.
            await NuevoAsync();
            await NuevoCajaAsync();
            await NuevoTipoMangoAsync();
            await NuevoClienteAsync();
            await NuevoCausaAsync();
        }
        catch (Exception ex)
        {
            Notificar?.Invoke($"No fue posible cargar los catalogos: {ex.Message}");
        }
    }

    /// <summary>
    /// These flags have no backing field, so the selection setters raise their change notifications
    /// by hand.
    /// </summary>
    public bool EsEdicion => Seleccionado is not null;
    public bool EsEdicionCaja => CajaSeleccionada is not null;
    public bool EsEdicionTipoMango => TipoMangoSeleccionado is not null;
    public bool EsEdicionCliente => ClienteSeleccionado is not null;
    public bool EsEdicionCausa => CausaSeleccionada is not null;

    public TaraFormVm Form
    {
        get => _form;
        set => SetProperty(ref _form, value);
    }

    public CajaFormVm CajaForm
    {
        get => _cajaForm;
        set => SetProperty(ref _cajaForm, value);
    }

    public TipoMangoFormVm TipoMangoForm
    {
        get => _tipoMangoForm;
        set => SetProperty(ref _tipoMangoForm, value);
    }

    public ClienteFormVm ClienteForm
    {
        get => _clienteForm;
        set => SetProperty(ref _clienteForm, value);
    }

    public CausaBorradoFormVm CausaForm
    {
        get => _causaForm;
        set => SetProperty(ref _causaForm, value);
    }

    /// <summary>
    /// When SetProperty reports no change, nothing else runs. A null value leaves the current form
    /// in place; NuevoAsync replaces it right after clearing the selection.
    /// </summary>
    public TaraCatalogo? Seleccionado
    {
        get => _seleccionado;
        set
        {
            if (!SetProperty(ref _seleccionado, value)) return;

            OnPropertyChanged(nameof(EsEdicion));
            if (value is not null)
            {
                Form = TaraFormVm.FromEntity(value);
            }

            // The form may have just been replaced, so the save-gating handler is attached again.
            // The kg text and both commands are refreshed because they read Form and Seleccionado.
            SuscribirTarimaForm();
            OnPropertyChanged(nameof(PesoKgTexto));
            GuardarCommand.RaiseCanExecuteChanged();
            EliminarCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Same steps as Seleccionado, but it refreshes both kg texts, since they read CajaForm.
    /// </summary>
    public CajaCatalogo? CajaSeleccionada
    {
        get => _cajaSeleccionada;
        set
        {
            if (!SetProperty(ref _cajaSeleccionada, value)) return;

            OnPropertyChanged(nameof(EsEdicionCaja));
            if (value is not null)
            {
                CajaForm = CajaFormVm.FromEntity(value);
            }

            SuscribirCajaForm();
            OnPropertyChanged(nameof(CajaTamanoKgTexto));
            OnPropertyChanged(nameof(CajaPesoKgTexto));
            GuardarCajaCommand.RaiseCanExecuteChanged();
            EliminarCajaCommand.RaiseCanExecuteChanged();
        }
    }

    public TipoMangoCatalogo? TipoMangoSeleccionado
    {
        get => _tipoMangoSeleccionado;
        set
        {
            if (!SetProperty(ref _tipoMangoSeleccionado, value)) return;

            OnPropertyChanged(nameof(EsEdicionTipoMango));
            if (value is not null)
            {
                TipoMangoForm = TipoMangoFormVm.FromEntity(value);
            }

            // The mango-type, client and cause selectors attach this handler inline rather than
            // through a helper, with the same effect as SuscribirTarimaForm.
            TipoMangoForm.PropertyChanged += (_, _) => GuardarTipoMangoCommand.RaiseCanExecuteChanged();
            GuardarTipoMangoCommand.RaiseCanExecuteChanged();
            EliminarTipoMangoCommand.RaiseCanExecuteChanged();
        }
    }

    public ClienteCatalogo? ClienteSeleccionado
    {
        get => _clienteSeleccionado;
        set
        {
            if (!SetProperty(ref _clienteSeleccionado, value)) return;

            OnPropertyChanged(nameof(EsEdicionCliente));
            if (value is not null)
            {
                ClienteForm = ClienteFormVm.FromEntity(value);
            }

            ClienteForm.PropertyChanged += (_, _) => GuardarClienteCommand.RaiseCanExecuteChanged();
            GuardarClienteCommand.RaiseCanExecuteChanged();
            EliminarClienteCommand.RaiseCanExecuteChanged();
        }
    }

    public CausaBorradoCatalogo? CausaSeleccionada
    {
        get => _causaSeleccionada;
        set
        {
            if (!SetProperty(ref _causaSeleccionada, value)) return;

            OnPropertyChanged(nameof(EsEdicionCausa));
            if (value is not null)
            {
                // FromEntity copies the values into a new form, so typing in the form leaves the
                // list item unchanged until Save writes through the repository.
                CausaForm = CausaBorradoFormVm.FromEntity(value);
            }

            CausaForm.PropertyChanged += (_, _) => GuardarCausaCommand.RaiseCanExecuteChanged();
            GuardarCausaCommand.RaiseCanExecuteChanged();
            EliminarCausaCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The getter formats with N3 under invariant culture, so 1234.5 reads "1,234.500" and 2 reads
    /// "2.000". Text that TryParseDecimal rejects leaves PesoKg unchanged. The change notification
    /// is raised anyway, so bound views re-read and show the last valid value, formatted.
    /// </summary>
    public string PesoKgTexto
    {
        get => Form.PesoKg.ToString("N3", CultureInfo.InvariantCulture);
        set
        {
            if (TryParseDecimal(value, out var parsed))
            {
                Form.PesoKg = parsed;
            }

            OnPropertyChanged(nameof(PesoKgTexto));
            GuardarCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Same text bridge as PesoKgTexto, for the box's TamanoKg.
    /// </summary>
    public string CajaTamanoKgTexto
    {
        get => CajaForm.TamanoKg.ToString("N3", CultureInfo.InvariantCulture);
        set
        {
            if (TryParseDecimal(value, out var parsed))
            {
                CajaForm.TamanoKg = parsed;
            }

            OnPropertyChanged(nameof(CajaTamanoKgTexto));
            GuardarCajaCommand.RaiseCanExecuteChanged();
        }
    }

    public string CajaPesoKgTexto
    {
        get => CajaForm.PesoKg.ToString("N3", CultureInfo.InvariantCulture);
        set
        {
            if (TryParseDecimal(value, out var parsed))
            {
                CajaForm.PesoKg = parsed;
            }

            OnPropertyChanged(nameof(CajaPesoKgTexto));
            GuardarCajaCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The selection is cleared before the form is replaced because the setter keeps the old form
    /// when given null. The method finishes synchronously and returns a completed Task, which the
    /// awaited command lambdas and CargarAsync accept.
    /// </summary>
    private Task NuevoAsync()
    {
        Seleccionado = null;
        // TipoTara is preset so a new tara passes Lista's "Tarima" filter; GuardarAsync sets it
        // again anyway.
        Form = new TaraFormVm
        {
            TipoTara = "Tarima",
            Activa = true,
            FechaRegistro = DateTime.Now
        };

        SuscribirTarimaForm();

        OnPropertyChanged(nameof(PesoKgTexto));
        GuardarCommand.RaiseCanExecuteChanged();
        EliminarCommand.RaiseCanExecuteChanged();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same order as NuevoAsync; both kg texts are re-raised because they read the replaced
    /// CajaForm.
    /// </summary>
    private Task NuevoCajaAsync()
    {
        CajaSeleccionada = null;
        CajaForm = new CajaFormVm
        {
            CategoriaCaja = "Obvato",
            Activa = true,
            FechaRegistro = DateTime.Now
        };

        SuscribirCajaForm();

        OnPropertyChanged(nameof(CajaTamanoKgTexto));
        OnPropertyChanged(nameof(CajaPesoKgTexto));
        GuardarCajaCommand.RaiseCanExecuteChanged();
        EliminarCajaCommand.RaiseCanExecuteChanged();

        return Task.CompletedTask;
    }

    private Task NuevoTipoMangoAsync()
    {
        TipoMangoSeleccionado = null;
        TipoMangoForm = new TipoMangoFormVm
        {
            Activa = true,
            FechaRegistro = DateTime.Now
        };

        // A new form starts with no handlers, so without this subscription, edits to its name
        // would not re-check PuedeGuardarTipoMango.
        TipoMangoForm.PropertyChanged += (_, _) => GuardarTipoMangoCommand.RaiseCanExecuteChanged();

        GuardarTipoMangoCommand.RaiseCanExecuteChanged();
        EliminarTipoMangoCommand.RaiseCanExecuteChanged();

        return Task.CompletedTask;
    }

    private Task NuevoClienteAsync()
    {
        ClienteSeleccionado = null;
        ClienteForm = new ClienteFormVm
        {
            Activa = true,
            FechaRegistro = DateTime.Now
        };

        ClienteForm.PropertyChanged += (_, _) => GuardarClienteCommand.RaiseCanExecuteChanged();

        GuardarClienteCommand.RaiseCanExecuteChanged();
        EliminarClienteCommand.RaiseCanExecuteChanged();

        return Task.CompletedTask;
    }

    private Task NuevoCausaAsync()
    {
        CausaSeleccionada = null;
        CausaForm = new CausaBorradoFormVm
        {
            Activa = true,
            FechaRegistro = DateTime.Now
        };

        CausaForm.PropertyChanged += (_, _) => GuardarCausaCommand.RaiseCanExecuteChanged();

        GuardarCausaCommand.RaiseCanExecuteChanged();
        EliminarCausaCommand.RaiseCanExecuteChanged();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Enabled only with a non-blank name and a weight above zero; a PesoKg of 0 or -1 keeps Save
    /// disabled.
    /// </summary>
    private bool PuedeGuardar()
    {
        return !string.IsNullOrWhiteSpace(Form.Nombre) && Form.PesoKg > 0;
    }

    /// <summary>
    /// The same rule is checked again after trimming, so a name made only of spaces saves nothing.
    /// The stored name is trimmed, so "  Roja " becomes "Roja", and TipoTara is forced to "Tarima".
    /// With a selection, its TaraId overrides the id the form carries before the update. After
    /// notifying, CargarAsync reloads and clears the selection, and CatalogoActualizado fires last,
    /// once the lists are refilled.
    /// </summary>
    private async Task GuardarAsync()
    {
        var nombre = (Form.Nombre ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombre) || Form.PesoKg <= 0) return;

        var entidad = Form.ToEntity();
        entidad.Nombre = nombre;
        entidad.TipoTara = "Tarima";

        if (Seleccionado is null)
        {
            await _taraRepo.InsertarAsync(entidad);
        }
        else
        {
            entidad.TaraId = Seleccionado.TaraId;
            await _taraRepo.ActualizarAsync(entidad);
        }

        Notificar?.Invoke("Tarima guardada correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    private bool PuedeEliminar() => Seleccionado is not null;

    private async Task EliminarAsync()
    {
        if (Seleccionado is null) return;

        // The prompt names the selected tara. The id to delete is read from Seleccionado, which
        // stays set until CargarAsync resets it.
        var confirmado = Confirmar?.Invoke($"¿Seguro que deseas eliminar la tarima '{Seleccionado.Nombre}'?") ?? false;
        if (!confirmado) return;

        await _taraRepo.EliminarAsync(Seleccionado.TaraId);
        Notificar?.Invoke("Tarima eliminada correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    /// <summary>
    /// Both box weights must be above zero; a box with TamanoKg 20 and PesoKg 0 cannot be saved.
    /// </summary>
    private bool PuedeGuardarCaja()
    {
        return !string.IsNullOrWhiteSpace(CajaForm.Nombre)
               && CajaForm.TamanoKg > 0
               && CajaForm.PesoKg > 0;
    }

    /// <summary>
    /// Mirrors GuardarAsync: trimmed name, then insert or update by CajaSeleccionada.CajaId, then
    /// notify, reload and raise CatalogoActualizado. CategoriaCaja is taken from the form as it
    /// stands.
    /// </summary>
    private async Task GuardarCajaAsync()
    {
        var nombre = (CajaForm.Nombre ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombre) || CajaForm.TamanoKg <= 0 || CajaForm.PesoKg <= 0) return;

        var entidad = CajaForm.ToEntity();
        entidad.Nombre = nombre;

        if (CajaSeleccionada is null)
        {
            await _cajaRepo.InsertarAsync(entidad);
        }
        else
        {
            entidad.CajaId = CajaSeleccionada.CajaId;
            await _cajaRepo.ActualizarAsync(entidad);
        }

        Notificar?.Invoke("Caja guardada correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    private bool PuedeEliminarCaja() => CajaSeleccionada is not null;

    /// <summary>
    /// Same confirm-then-delete flow as EliminarAsync, keyed by CajaId.
    /// </summary>
    private async Task EliminarCajaAsync()
    {
        if (CajaSeleccionada is null) return;

        var confirmado = Confirmar?.Invoke($"¿Seguro que deseas dar de baja la caja '{CajaSeleccionada.Nombre}'?") ?? false;
        if (!confirmado) return;

        await _cajaRepo.EliminarAsync(CajaSeleccionada.CajaId);
        Notificar?.Invoke("Caja dada de baja correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    /// <summary>
    /// Only a non-blank name is required for a mango type.
    /// </summary>
    private bool PuedeGuardarTipoMango()
    {
        return !string.IsNullOrWhiteSpace(TipoMangoForm.Nombre);
    }

    /// <summary>
    /// The trimmed name replaces the form's. Insert or update follows the selection's TipoMangoId,
    /// as in GuardarAsync.
    /// </summary>
    private async Task GuardarTipoMangoAsync()
    {
        var nombre = (TipoMangoForm.Nombre ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombre)) return;

        var entidad = TipoMangoForm.ToEntity();
        entidad.Nombre = nombre;

        if (TipoMangoSeleccionado is null)
        {
            await _tipoMangoRepo.InsertarAsync(entidad);
        }
        else
        {
            entidad.TipoMangoId = TipoMangoSeleccionado.TipoMangoId;
            await _tipoMangoRepo.ActualizarAsync(entidad);
        }

        Notificar?.Invoke("Tipo de mango guardado correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    private bool PuedeEliminarTipoMango() => TipoMangoSeleccionado is not null;

    private async Task EliminarTipoMangoAsync()
    {
        if (TipoMangoSeleccionado is null) return;

        var confirmado = Confirmar?.Invoke($"¿Seguro que deseas eliminar el tipo de mango '{TipoMangoSeleccionado.Nombre}'?") ?? false;
        if (!confirmado) return;

        await _tipoMangoRepo.EliminarAsync(TipoMangoSeleccionado.TipoMangoId);
        Notificar?.Invoke("Tipo de mango eliminado correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    /// <summary>
    /// A client needs both a non-blank key and a non-blank name.
    /// </summary>
    private bool PuedeGuardarCliente()
    {
        return !string.IsNullOrWhiteSpace(ClienteForm.ClaveCliente)
               && !string.IsNullOrWhiteSpace(ClienteForm.NombreCliente);
    }

    /// <summary>
    /// Key and name are trimmed before the check and stored trimmed, so " C01 " becomes "C01".
    /// </summary>
    private async Task GuardarClienteAsync()
    {
        var clave = (ClienteForm.ClaveCliente ?? "").Trim();
        var nombre = (ClienteForm.NombreCliente ?? "").Trim();

        if (string.IsNullOrWhiteSpace(clave) || string.IsNullOrWhiteSpace(nombre)) return;

        var entidad = ClienteForm.ToEntity();
        entidad.ClaveCliente = clave;
        entidad.NombreCliente = nombre;

        if (ClienteSeleccionado is null)
        {
            await _clienteRepo.InsertarAsync(entidad);
        }
        else
        {
            entidad.ClienteId = ClienteSeleccionado.ClienteId;
            await _clienteRepo.ActualizarAsync(entidad);
        }

        Notificar?.Invoke("Cliente guardado correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    private bool PuedeEliminarCliente() => ClienteSeleccionado is not null;

    private async Task EliminarClienteAsync()
    {
        if (ClienteSeleccionado is null) return;

        // The prompt shows the key and the name joined by " - ".
        var confirmado = Confirmar?.Invoke($"¿Seguro que deseas eliminar el cliente '{ClienteSeleccionado.ClaveCliente} - {ClienteSeleccionado.NombreCliente}'?") ?? false;
        if (!confirmado) return;

        await _clienteRepo.EliminarAsync(ClienteSeleccionado.ClienteId);
        Notificar?.Invoke("Cliente eliminado correctamente.");
        await CargarAsync();
        CatalogoActualizado?.Invoke();
    }

    /// <summary>
    /// Only a non-blank name is required. Orden, which the form already clamps to zero or more, is
    /// not checked.
    /// </summary>
    private bool PuedeGuardarCausa()
    {
        return !string.IsNullOrWhiteSpace(CausaForm.Nombre);
    }

    /// <summary>
    /// Same insert-or-update flow as the other catalogs, but it ends after the reload and raises no
    /// CatalogoActualizado.
    /// </summary>
    private async Task GuardarCausaAsync()
    {
        var nombre = (CausaForm.Nombre ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombre)) return;

        var entidad = CausaForm.ToEntity();
        entidad.Nombre = nombre;

        if (CausaSeleccionada is null)
        {
            await _causaRepo.InsertarAsync(entidad);
        }
        else
        {
            entidad.CausaId = CausaSeleccionada.CausaId;
            await _causaRepo.ActualizarAsync(entidad);
        }

        Notificar?.Invoke("Causa de borrado guardada correctamente.");
        await CargarAsync();
    }

    private bool PuedeEliminarCausa() => CausaSeleccionada is not null;

    /// <summary>
    /// Confirm-then-delete keyed by CausaId; like GuardarCausaAsync, it does not raise
    /// CatalogoActualizado.
    /// </summary>
    private async Task EliminarCausaAsync()
    {
        if (CausaSeleccionada is null) return;

        var confirmado = Confirmar?.Invoke($"¿Seguro que deseas dar de baja la causa '{CausaSeleccionada.Nombre}'?") ?? false;
        if (!confirmado) return;

        await _causaRepo.EliminarAsync(CausaSeleccionada.CausaId);
        Notificar?.Invoke("Causa de borrado dada de baja correctamente.");
        await CargarAsync();
    }

    /// <summary>
    /// Adds a handler to the form currently in Form so that any property change re-checks
    /// PuedeGuardar. It has to run after each Form replacement because a new form starts with no
    /// handler.
    /// </summary>
    private void SuscribirTarimaForm()
        => Form.PropertyChanged += (_, _) => GuardarCommand.RaiseCanExecuteChanged();

    /// <summary>
    /// The box counterpart: it re-checks PuedeGuardarCaja on any CajaForm change.
    /// </summary>
    private void SuscribirCajaForm()
        => CajaForm.PropertyChanged += (_, _) => GuardarCajaCommand.RaiseCanExecuteChanged();

    /// <summary>
    /// Tries invariant culture first and then the current culture, both without group separators,
    /// so "1.5" always parses and "1,5" is 1.5 when the current culture uses a decimal comma. Only
    /// text that neither reads, such as the "1,234.500" shown for 1234.5, is read again with group
    /// separators in the same order; "1,500" then becomes 1500 under a decimal point.
    /// </summary>
    private static bool TryParseDecimal(string? value, out decimal result)
        => decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)
           || decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result)
           || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result)
           || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result);
}
