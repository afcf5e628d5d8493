/*
 * Keeps a mango type's id, name, active flag and registration date in fields written through
 * ViewModelBase.SetProperty, and copies those same four values field for field to and from a
 * TipoMangoCatalogo in both directions.
 */
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Taras;

/// <summary>
/// Editable copy of a mango type; changes reach the catalog only when ToEntity is called on save.
/// </summary>
public sealed class TipoMangoFormVm : ViewModelBase
{
    private int _tipoMangoId;
    private string _nombre = "";
    private bool _activa = true;
    /// <summary>
    /// A form made with new starts active and dated now; FromEntity overwrites both with the stored
    /// values.
    /// </summary>
    private DateTime _fechaRegistro = DateTime.Now;

    public int TipoMangoId
    {
        get => _tipoMangoId;
        set => SetProperty(ref _tipoMangoId, value);
    }

    public string Nombre
    {
        get => _nombre;
        set => SetProperty(ref _nombre, value);
    }

    public bool Activa
    {
        get => _activa;
        set => SetProperty(ref _activa, value);
    }

    public DateTime FechaRegistro
    {
        get => _fechaRegistro;
        set => SetProperty(ref _fechaRegistro, value);
    }

    /// <summary>
    /// Builds a new entity on every call, so later edits to the form do not reach an entity already
    /// returned.
    /// </summary>
    public TipoMangoCatalogo ToEntity()
    {
        return new TipoMangoCatalogo
        {
            TipoMangoId = TipoMangoId,
            Nombre = Nombre,
            Activa = Activa,
            FechaRegistro = FechaRegistro
        };
    }

    public static TipoMangoFormVm FromEntity(TipoMangoCatalogo tipoMango)
    {
        return new TipoMangoFormVm
        {
            TipoMangoId = tipoMango.TipoMangoId,
            Nombre = tipoMango.Nombre,
            Activa = tipoMango.Activa,
            FechaRegistro = tipoMango.FechaRegistro
        };
    }
}
