/*
 * Mango type filter entry; a blank name reads as all mango types, otherwise the label is the name
 * itself.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class TipoMangoFiltroDto
    {
        public string Nombre { get; set; } = "";

        public string Etiqueta => string.IsNullOrWhiteSpace(Nombre)
            ? "Todos los tipos de mango"
            : Nombre;
    }
}
