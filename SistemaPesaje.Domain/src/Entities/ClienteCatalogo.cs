/*
 * Catalog entry for a client, with a combined display label.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class ClienteCatalogo
{
    public int ClienteId { get; set; }
    public string ClaveCliente { get; set; } = "";
    public string NombreCliente { get; set; } = "";
    public bool Activa { get; set; }
    public DateTime FechaRegistro { get; set; }

    /// <summary>
    /// Uses the name alone when the key is blank or whitespace, so no bare " - " prefix appears.
    /// </summary>
    public string Etiqueta =>
        string.IsNullOrWhiteSpace(ClaveCliente)
        ? NombreCliente
        : ClaveCliente + " - " + NombreCliente;
}
