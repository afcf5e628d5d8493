/*
 * Derives export kilograms from a lot total minus two Resago amounts and checks that the four
 * figures balance.
 */
namespace SistemaPesaje.Domain.Services;

public static class KardexService
{
    public static decimal CalcularExportacion(
        decimal kgTotales, decimal resago1, decimal resago2)
    {
        if (kgTotales < 0 || resago1 < 0 || resago2 < 0)
            throw new ArgumentException("Los KG no pueden ser negativos.");

        // For example, 100 with Resago amounts 30 and 20 gives 50, while 30 and 80 throw.
        if (resago1 + resago2 > kgTotales)
            throw new ArgumentException(
                "Resagos no pueden superar el total del lote.");

        return kgTotales - resago1 - resago2;
    }

    public static void ValidarCuadre(
        decimal kgTotales, decimal resago1,
        decimal resago2, decimal exportacion)
    {
        // Allows up to 0.001 kg of difference; a gap of exactly 0.001 still passes.
        if (Math.Abs(kgTotales - (resago1 + resago2 + exportacion))
            > 0.001m)
            throw new InvalidOperationException(
                "El kardex no cuadra: Total ≠ " +
                "Resago1 + Resago2 + Exportación.");
    }
}
