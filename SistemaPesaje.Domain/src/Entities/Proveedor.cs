/*
 * Supplier record with farm name, address, tax id and registration date.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class Proveedor
{
    public string CodigoProveedor { get; set; } = "";
    public string NombreCompleto { get; set; } = "";
    public string NombreHuerto { get; set; } = "";
    public string Domicilio { get; set; } = "";
    public string RFC { get; set; } = "";
    public DateTime FechaRegistro { get; set; }

    /// <summary>
    /// Uses the name alone when the code is blank; otherwise the label is the code, " - ", then the
    /// name.
    /// </summary>
    public string NombreConCodigo =>
        string.IsNullOrWhiteSpace(CodigoProveedor)
        ? NombreCompleto
        : CodigoProveedor + " - " + NombreCompleto;
}
