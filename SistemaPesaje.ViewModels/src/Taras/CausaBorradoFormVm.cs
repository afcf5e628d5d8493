/*
 * Holds one deletion-cause catalog entry as an editable form. Every setter goes through
 * SetProperty so listeners get change notifications. FromEntity builds a fresh form from a stored
 * CausaBorradoCatalogo, and ToEntity builds a new entity from the current values, so the form and
 * the entity never share an instance.
 */
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Taras;

public sealed class CausaBorradoFormVm : ViewModelBase
{
    private int _causaId;
    private string _nombre = "";
    private int _orden;
    private bool _activa = true;
    private DateTime _fechaRegistro = DateTime.Now;

    public int CausaId
    {
        get => _causaId;
        set => SetProperty(ref _causaId, value);
    }

    public string Nombre
    {
        get => _nombre;
        set => SetProperty(ref _nombre, value);
    }

    public int Orden
    {
        get => _orden;
        // Negative input is stored as zero, so -3 becomes 0. FromEntity assigns through this
        // setter, so a stored negative Orden also arrives as 0.
        set => SetProperty(ref _orden, Math.Max(0, value));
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

    public CausaBorradoCatalogo ToEntity()
    {
        return new CausaBorradoCatalogo
        {
            CausaId = CausaId,
            Nombre = Nombre,
            Orden = Orden,
            Activa = Activa,
            FechaRegistro = FechaRegistro
        };
    }

    public static CausaBorradoFormVm FromEntity(CausaBorradoCatalogo causa)
    {
        return new CausaBorradoFormVm
        {
            CausaId = causa.CausaId,
            Nombre = causa.Nombre,
            Orden = causa.Orden,
            Activa = causa.Activa,
            FechaRegistro = causa.FechaRegistro
        };
    }
}
