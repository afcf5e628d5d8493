/*
 * Weighing kinds for a lot, numbered 1 to 4, so zero names none.
 */
namespace SistemaPesaje.Domain.Enums;

public enum TipoPesada
{
    Reciba = 1,
    Resago1 = 2,
    Resago2 = 3,
    Exportacion = 4
}
