/*
 * Movement direction, numbered from 1, so zero names no direction.
 */
namespace SistemaPesaje.Domain.Enums;

public enum TipoMovimiento
{
    Entrada = 1,
    Salida = 2
}
