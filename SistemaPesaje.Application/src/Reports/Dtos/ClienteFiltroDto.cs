/*
 * Client filter entry whose label and filter value come from the key and name; when both are blank
 * the label reads all clients and the filter value is null.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ClienteFiltroDto
    {
        public string ClaveCliente { get; set; } = "";
        public string NombreCliente { get; set; } = "";

        public string Etiqueta =>
            string.IsNullOrWhiteSpace(ClaveCliente) && string.IsNullOrWhiteSpace(NombreCliente)
                ? "Todos los clientes"
                : string.IsNullOrWhiteSpace(ClaveCliente)
                    ? NombreCliente
                    : $"{ClaveCliente} - {NombreCliente}";

        /// <summary>
        /// Same text as Etiqueta except in the both-blank case, which yields null; e.g. key C01 and
        /// name Acme give "C01 - Acme", and a blank key gives just "Acme".
        /// </summary>
        public string? ValorFiltro =>
            string.IsNullOrWhiteSpace(ClaveCliente) && string.IsNullOrWhiteSpace(NombreCliente)
                ? null
                : string.IsNullOrWhiteSpace(ClaveCliente)
                    ? NombreCliente
                    : $"{ClaveCliente} - {NombreCliente}";
    }
}
