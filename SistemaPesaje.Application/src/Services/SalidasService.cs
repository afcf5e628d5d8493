/*
 * Application-side service for lot outputs by type; every call is forwarded to the repository
 * given at construction, and its task is returned unchanged. The methods cover saving draft
 * pallets keyed by lot, station and output type, reading the latest draft or the next pallet name,
 * removing a whole draft or a single pallet, logging a deletion with its cause, turning a draft
 * into a final record, and building a ticket or a list of pending drafts. The service adds no
 * checks or state of its own, so validation, ordering and storage rules live in the repository.
 */
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Application.Services
{
    public sealed class SalidasService : ISalidasService
    {
        /// <summary>
        /// The only dependency; the constructor stores it without a null check, so a null
        /// repository fails only at the first call.
        /// </summary>
        private readonly ISalidasRepository _repo;

        public SalidasService(ISalidasRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Saves one pallet line to the draft for this lot, station and output type; the weights go
        /// through as given, with nothing recomputed here.
        /// </summary>
        public Task GuardarBorradorAsync(
            string folioLote,
            int estacionId,
            byte tipoSalida,
            string pallet,
            decimal pesoNetoKg,
            decimal taraKg,
            decimal pesoBrutoKg,
            int cajas,
            decimal tarimaKg)
        {
            return _repo.GuardarBorradorAsync(
                folioLote,
                estacionId,
                tipoSalida,
                pallet,
                pesoNetoKg,
                taraKg,
                pesoBrutoKg,
                cajas,
                tarimaKg);
        }

        /// <summary>
        /// Returns the latest draft id with its detail rows typed as object; a null result from the
        /// repository passes straight through, so callers must check it.
        /// </summary>
        public Task<(int BorradorId, List<object> Detalle)?> ObtenerUltimoBorradorAsync(
            string folioLote,
            int estacionId,
            byte tipoSalida)
        {
            return _repo.ObtenerUltimoBorradorAsync(folioLote, estacionId, tipoSalida);
        }

        /// <summary>
        /// Removes the whole draft for this lot, station and type, whereas
        /// BorrarBorradorDetalleAsync removes only the given pallet.
        /// </summary>
        public Task BorrarBorradorAsync(string folioLote, int estacionId, byte tipoSalida)
        {
            return _repo.BorrarBorradorAsync(folioLote, estacionId, tipoSalida);
        }

        public Task BorrarBorradorDetalleAsync(
            string folioLote,
            int estacionId,
            byte tipoSalida,
            string pallet)
        {
            return _repo.BorrarBorradorDetalleAsync(folioLote, estacionId, tipoSalida, pallet);
        }

        /// <summary>
        /// Turns the draft for this key into the final output record; any cleanup of the draft is
        /// decided by the repository.
        /// </summary>
        public Task GuardarDefinitivoDesdeBorradorAsync(
            string folioLote,
            int estacionId,
            byte tipoSalida)
        {
            return _repo.GuardarDefinitivoDesdeBorradorAsync(folioLote, estacionId, tipoSalida);
        }

        /// <summary>
        /// Lists the deletion causes, whose CausaId values match the causaId taken by
        /// InsertarSupLogAsync.
        /// </summary>
        public Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync()
        {
            return _repo.ObtenerCausasBorradoAsync();
        }

        /// <summary>
        /// Logs a pallet deletion with its weights, boxes, chosen cause and user name.
        /// </summary>
        public Task InsertarSupLogAsync(
            string folioLote,
            int estacionId,
            byte tipoSalida,
            string pallet,
            decimal pesoNetoKg,
            decimal taraKg,
            int cajas,
            int causaId,
            string usuario)
        {
            return _repo.InsertarSupLogAsync(
                folioLote,
                estacionId,
                tipoSalida,
                pallet,
                pesoNetoKg,
                taraKg,
                cajas,
                causaId,
                usuario);
        }

        /// <summary>
        /// Keyed only by lot and output type, with no station id, unlike the draft methods.
        /// </summary>
        public Task<decimal> ObtenerTotalSalidaAsync(string folioLote, byte tipoSalida)
        {
            return _repo.ObtenerTotalSalidaAsync(folioLote, tipoSalida);
        }

        /// <summary>
        /// Gets the next pallet name, as text, for this lot, station and type from the repository.
        /// </summary>
        public Task<string> ObtenerSiguientePalletAsync(
            string folioLote,
            int estacionId,
            byte tipoSalida)
        {
            return _repo.ObtenerSiguientePalletAsync(folioLote, estacionId, tipoSalida);
        }

        /// <summary>
        /// Also keyed without a station; a null ticket from the repository is returned as is.
        /// </summary>
        public Task<SalidasTicketDto?> ObtenerTicketAsync(string folioLote, byte tipoSalida)
        {
            return _repo.ObtenerTicketAsync(folioLote, tipoSalida);
        }

        /// <summary>
        /// Lists the pending drafts for a station, each as lot folio, output type and draft id.
        /// </summary>
        public Task<List<SalidasBorradorPendienteDto>> ObtenerBorradoresPendientesAsync(int estacionId)
        {
            return _repo.ObtenerBorradoresPendientesAsync(estacionId);
        }
    }
}
