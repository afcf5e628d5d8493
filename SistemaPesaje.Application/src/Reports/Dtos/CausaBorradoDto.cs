/*
 * Pairs a numeric id with a display name for one deletion cause.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class CausaBorradoDto
    {
        public int CausaId { get; set; }
        public string Nombre { get; set; } = "";
    }
}
