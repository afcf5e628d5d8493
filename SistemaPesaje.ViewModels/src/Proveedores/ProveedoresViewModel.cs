/*
 * Drives the supplier catalogue screen. It loads every supplier from the repository into Lista and
 * edits one supplier at a time through the ProveedorFormVm held in Form. Selecting a supplier
 * copies it into a fresh form and enters edit mode. NuevoAsync clears the selection, starts a
 * blank form and, in automatic mode, asks the repository for the next code built from the prefix.
 * Each save or delete reloads the list and raises ProveedoresActualizados. The View answers
 * Notificar and Confirmar.
 */
using System.Windows;

using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace SistemaPesaje.ViewModels.Proveedores
{
    public sealed class ProveedoresViewModel : ViewModelBase
    {
        private readonly IProveedorRepository _repo;

        public ObservableCollection<Proveedor> Lista { get; } = new();
        private string _prefijoCodigoProveedor;
        /// <summary>
        /// Starts false, so codes are typed by hand until the View turns automatic mode on.
        /// </summary>
        private bool _codigoProveedorAutomatico;
        private ProveedorFormVm _form = new();

        private Proveedor? _seleccionado;

        // Eventos para que la View muestre avisos y confirmaciones
        public event Action<string>? Notificar;
        /// <summary>
        /// Returns the user's answer. With no handler attached, EliminarAsync treats it as a no.
        /// </summary>
        public event Func<string, bool>? Confirmar;

        // Para refrescar en vivo INSUMOS y PESAJE
        public event Action? ProveedoresActualizados;

        public ProveedoresViewModel(
     IProveedorRepository repo,
     string prefijoCodigoProveedor)
        {
            _repo = repo;
            // A null prefix is stored as empty, so the repository always receives a string.
            _prefijoCodigoProveedor = prefijoCodigoProveedor ?? "";

            NuevoCommand = new RelayCommand(async () => await NuevoAsync());
            GuardarCommand = new RelayCommand(async () => await GuardarAsync(), PuedeGuardar);
            EliminarCommand = new RelayCommand(async () => await EliminarAsync(), PuedeEliminar);

            // Loading starts without being awaited, so the constructor returns at once.
            // CargarAsync catches its own errors, and Notificar reaches only handlers attached by
            // the time an error occurs.
            _ = CargarAsync();
        }

        public ProveedorFormVm Form
        {
            get => _form;
            set => SetProperty(ref _form, value);
        }

        public Proveedor? Seleccionado
        {
            get => _seleccionado;
            set
            {
                // Acts only on a real change. It re-announces the dependent flags, copies a
                // non-null supplier into a new form, and re-evaluates both commands.
                if (SetProperty(ref _seleccionado, value))
                {
                    OnPropertyChanged(nameof(EsEdicion));
                    OnPropertyChanged(nameof(CodigoProveedorSoloLectura));
                    OnPropertyChanged(nameof(CodigoProveedorModoHabilitado));

                    if (value is not null)
                        Form = ProveedorFormVm.FromEntity(value);

                    // Re-evaluates Guardar on any form edit, so the button follows PuedeGuardar
                    // while the user types.
                    Form.PropertyChanged += (_, __) =>
                    {
                        GuardarCommand.RaiseCanExecuteChanged();
                    };

                    GuardarCommand.RaiseCanExecuteChanged();
                    EliminarCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand NuevoCommand { get; }
        public RelayCommand GuardarCommand { get; }
        public RelayCommand EliminarCommand { get; }

        /// <summary>
        /// Clears the list, fills it in repository order, then resets to a blank new form. A
        /// failure is reported through Notificar rather than thrown.
        /// </summary>
        private async Task CargarAsync()
        {
            try
            {
                Lista.Clear();
                var items = await _repo.ObtenerTodosAsync();
                foreach (var p in items)
                    Lista.Add(p);

                await NuevoAsync();
            }
            catch (Exception ex)
            {
                Notificar?.Invoke($"No fue posible cargar los proveedores: {ex.Message}");
            }
        }

        /// <summary>
        /// Clearing Seleccionado first leaves edit mode, so EsEdicion is false when the code is
        /// generated below.
        /// </summary>
        private async Task NuevoAsync()
        {
            Seleccionado = null;
            Form = new ProveedorFormVm
            {
                CodigoProveedor = "",
                FechaRegistro = DateTime.Now
            };

            Form.PropertyChanged += (_, __) =>
            {
                GuardarCommand.RaiseCanExecuteChanged();
            };

            GuardarCommand.RaiseCanExecuteChanged();
            EliminarCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CodigoProveedorSoloLectura));
            OnPropertyChanged(nameof(CodigoProveedorModoHabilitado));

            // In manual mode the code stays empty until typed, which keeps Guardar disabled.
            if (CodigoProveedorAutomatico)
            {
                await GenerarCodigoProveedorAsync();
            }
        }

        public bool EsEdicion => Seleccionado is not null;
        public bool CodigoProveedorAutomatico
        {
            get => _codigoProveedorAutomatico;
            set
            {
                // An unchanged value returns early, so setting the same mode again neither
                // regenerates nor clears the code.
                if (!SetProperty(ref _codigoProveedorAutomatico, value))
                    return;

                OnPropertyChanged(nameof(CodigoProveedorManual));
                OnPropertyChanged(nameof(CodigoProveedorSoloLectura));
                OnPropertyChanged(nameof(CodigoProveedorModoHabilitado));
                GuardarCommand.RaiseCanExecuteChanged();

                // While editing, only the mode flag changes and the existing code is kept.
                if (EsEdicion)
                    return;

                // Switching to automatic fetches a code without awaiting it. Switching to manual
                // empties the code so the user types one.
                if (_codigoProveedorAutomatico)
                    _ = GenerarCodigoProveedorAsync();
                else
                    Form.CodigoProveedor = "";
            }
        }

        /// <summary>
        /// Inverse of CodigoProveedorAutomatico, for a second radio button. Setting true while
        /// automatic is true sets automatic to false; any other value that matches the current
        /// state does nothing.
        /// </summary>
        public bool CodigoProveedorManual
        {
            get => !CodigoProveedorAutomatico;
            set
            {
                if (value == !CodigoProveedorAutomatico)
                    return;

                CodigoProveedorAutomatico = !value;
            }
        }

        /// <summary>
        /// The code is read-only while editing, because it is the key, or when it is generated.
        /// </summary>
        public bool CodigoProveedorSoloLectura => EsEdicion || CodigoProveedorAutomatico;
        public bool CodigoProveedorModoHabilitado => !EsEdicion;
        /// <summary>
        /// Code and name must both contain non-whitespace text; for example, a name of only spaces
        /// keeps Guardar disabled.
        /// </summary>
        private bool PuedeGuardar()
        {
            return !string.IsNullOrWhiteSpace(Form.CodigoProveedor)
                && !string.IsNullOrWhiteSpace(Form.NombreCompleto);
        }

        /// <summary>
        /// Re-checks the trimmed values in case the command runs without CanExecute. It then stores
        /// the trimmed code and name in the entity built from the form.
        /// </summary>
        private async Task GuardarAsync()
        {
            var cod = (Form.CodigoProveedor ?? "").Trim();
            var nombre = (Form.NombreCompleto ?? "").Trim();

            if (string.IsNullOrWhiteSpace(cod) || string.IsNullOrWhiteSpace(nombre))
                return;

            var entity = Form.ToEntity();
            entity.CodigoProveedor = cod;
            entity.NombreCompleto = nombre;

            // No selection means a new supplier. Otherwise the row is updated under the selected
            // supplier's original code.
            if (Seleccionado is null)
            {
                await _repo.InsertarAsync(entity);
            }
            else
            {
                entity.CodigoProveedor = Seleccionado.CodigoProveedor; // no cambiar PK
                await _repo.ActualizarAsync(entity);
            }

            Notificar?.Invoke("Proveedor guardado correctamente.");

            // Reloading also runs NuevoAsync, so after a save the selection is dropped and the
            // form is blank.
            await CargarAsync();          // refresca lista
            ProveedoresActualizados?.Invoke(); // refresca INSUMOS/PESAJE
        }
        private async Task GenerarCodigoProveedorAsync()
        {
            // Never replaces the code of an existing supplier.
            if (EsEdicion)
                return;

            try
            {
                Form.CodigoProveedor = await _repo.ObtenerSiguienteCodigoAsync(_prefijoCodigoProveedor);
            }
            catch (Exception ex)
            {
                // On failure the code is emptied, which keeps Guardar disabled until a code is
                // entered.
                Form.CodigoProveedor = "";
                Notificar?.Invoke($"No fue posible generar el codigo del proveedor: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the new prefix, with null as empty. It regenerates the code only for a new
        /// supplier in automatic mode; otherwise the prefix is used at the next generation.
        /// </summary>
        public async Task ActualizarConfiguracionAsync(string prefijoCodigoProveedor)
        {
            _prefijoCodigoProveedor = prefijoCodigoProveedor ?? "";

            if (CodigoProveedorAutomatico && !EsEdicion)
                await GenerarCodigoProveedorAsync();
        }

        private bool PuedeEliminar() => Seleccionado is not null;

        private async Task EliminarAsync()
        {
            if (Seleccionado is null) return;

            var msg =
                $"¿Seguro que deseas eliminar el proveedor:\n\n{Seleccionado.NombreCompleto}\n" +
                $"({Seleccionado.CodigoProveedor})?";

            // Deletes only when the Confirmar handler returns true.
            if (!(Confirmar?.Invoke(msg) ?? false))
                return;

            await _repo.EliminarAsync(Seleccionado.CodigoProveedor);

            Notificar?.Invoke("Proveedor eliminado correctamente.");

            // Reloads the list, which also returns the form to new-supplier mode.
            await CargarAsync();
            ProveedoresActualizados?.Invoke(); // refresca INSUMOS/PESAJE
        }
    }
}
