/*
 * Generates lot folios as the date in ddMMyy followed by a five-digit daily counter held in
 * instance state.
 */
namespace SistemaPesaje.Domain.Services;

public sealed class LoteService
{
    private DateOnly _fechaActual;
    private int _consecutivo;

    public LoteService()
    {
        _fechaActual = DateOnly.FromDateTime(DateTime.Now);
        _consecutivo = 0;
    }

    public string ObtenerSiguienteLote()
    {
        var hoy = DateOnly.FromDateTime(DateTime.Now);

        // Restarts numbering when the local date changes, so the first folio of a new day ends in
        // 00001.
        if (hoy != _fechaActual)
        {
            _fechaActual = hoy;
            _consecutivo = 0;
        }

        _consecutivo++;

        var fecha = hoy.ToString("ddMMyy");
        return $"{fecha}{_consecutivo:00000}";
    }
}
