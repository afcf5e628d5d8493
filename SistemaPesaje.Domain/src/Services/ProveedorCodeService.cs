/*
 * Issues supplier codes PRV000001, PRV000002 and so on from an in-memory counter.
 */
namespace SistemaPesaje.Domain.Services;

public sealed class ProveedorCodeService
{
    private int _consecutivo;

    public string SiguienteCodigo()
    {
        _consecutivo += 1;
        return $"PRV{_consecutivo:000000}";
    }
}
