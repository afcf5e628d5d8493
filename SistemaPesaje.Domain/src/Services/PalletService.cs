/*
 * Builds pallet labels of the form P plus a number, either from a count or as one past the highest
 * number among existing labels.
 */
using System.Globalization;

namespace SistemaPesaje.Domain.Services;

public static class PalletService
{
    public static string CalcularPalletSiguiente(
        int cantidadActualEnIntermedia)
        => $"P{cantidadActualEnIntermedia + 1}";

    public static string CalcularPalletSiguiente(
        IEnumerable<string> palletsExistentes)
    {
        var siguienteNumero = ObtenerSiguienteNumero(palletsExistentes);
        return $"P{siguienteNumero}";
    }

    public static int ObtenerIndice(string pallet)
    {
        if (string.IsNullOrWhiteSpace(pallet))
        {
            return 0;
        }

        var valor = pallet.Trim();

        if (valor.Length > 1 &&
            valor.StartsWith("P", StringComparison.OrdinalIgnoreCase))
        {
            valor = valor[1..];
        }

        // Accepts an optional leading P in any case; blank, non-numeric or negative input counts
        // as 0, so "p7" gives 7, while "PX" and "P" alone give 0.
        return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var indice)
            ? Math.Max(0, indice)
            : 0;
    }

    private static int ObtenerSiguienteNumero(
        IEnumerable<string> palletsExistentes)
    {
        // A null list is treated as empty, so with no labels the next number is 1; {"P2", "P9"}
        // gives 10.
        var maximo = (palletsExistentes ?? Array.Empty<string>())
            .Select(ObtenerIndice)
            .DefaultIfEmpty(0)
            .Max();

        return maximo + 1;
    }
}
