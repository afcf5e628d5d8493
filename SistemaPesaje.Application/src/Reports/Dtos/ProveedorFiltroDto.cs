/*
 * Supplier filter entry; a blank code reads as all suppliers, otherwise the label is the code, a
 * dash and the name.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ProveedorFiltroDto
    {
        public string CodigoProveedor { get; set; } = "";
        public string NombreCompleto { get; set; } = "";

        public string Etiqueta =>
            string.IsNullOrWhiteSpace(CodigoProveedor)
                ? "Todos los proveedores"
                : $"{CodigoProveedor} - {NombreCompleto}";
    }
}
