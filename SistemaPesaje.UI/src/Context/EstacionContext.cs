/*
 * Holds the current station process-wide in a static property. It starts as an empty Estacion
 * until Set replaces it.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.UI.Context
{
    public static class EstacionContext
    {
        public static Estacion Actual { get; private set; } = new();

        public static void Set(Estacion estacion)
        {
            Actual = estacion;
        }
    }
}
