/*
 * Declares an internal class with no members.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    internal class TicketPesajeDto
    {
    }
}
