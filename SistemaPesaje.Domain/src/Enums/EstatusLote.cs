/*
 * Lot states, numbered from 1, so a default zero names neither state.
 */
namespace SistemaPesaje.Domain.Enums;

public enum EstatusLote
{
    Abierto = 1,
    Cerrado = 2
}
