using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;

namespace SistemaPesaje.Application.Services;

/// <summary>
/// Reads weights line by line from a serial scale on a background task. RawLineReceived and
/// WeightReceived fire on that task, not on the caller's thread.
/// </summary>
public sealed class BasculaSerialService : IBasculaService, IDisposable
{
    private readonly object _syncRoot = new();
    private SerialPort? _port;
    private CancellationTokenSource? _cts;
    private Task? _readerTask;

    private string _newLine = "\r\n"; // CRLF por defecto

    public bool IsConnected => _port?.IsOpen == true;

    public event Action<string>? RawLineReceived;
    public event Action<decimal>? WeightReceived;
    public event Action<string>? StatusChanged;

    public void Connect(
        string portName,
        int baudRate,
        Parity parity,
        int dataBits,
        StopBits stopBits,
        string newLine)
    {
        // Any previous port and reader are torn down first, so only one reader loop runs per
        // instance.
        Disconnect();

        try
        {
            // A null line ending falls back to CRLF. It must match the scale's terminator, or
            // ReadLine never completes a line and only times out.
            _newLine = newLine ?? "\r\n";

            lock (_syncRoot)
            {
                // The 500 ms ReadTimeout lets the idle loop re-check cancellation about twice a
                // second.
                _port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                {
                    Handshake = Handshake.None,
                    Encoding = Encoding.ASCII,
                    NewLine = _newLine,
                    ReadTimeout = 500
                };

                _port.Open();

                _cts = new CancellationTokenSource();
                // The port and token are copied here and passed in, so the loop keeps using this
                // port even after Disconnect or a new Connect changes the fields.
                var port = _port;
                var token = _cts.Token;
                _readerTask = Task.Run(() => ReaderLoop(port, token), token);
            }

            StatusChanged?.Invoke($"Conectado a {portName} @ {baudRate}");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Error al conectar: " + ex.Message);
            // Releases a half-opened port before the exception reaches the caller.
            Disconnect();
            throw;
        }
    }

    public void Disconnect()
    {
        CancellationTokenSource? cts;
        Task? task;
        SerialPort? port;

        // The fields are swapped out under the lock, so calls that overlap never both take the
        // same port to dispose.
        lock (_syncRoot)
        {
            cts = _cts;
            task = _readerTask;
            port = _port;

            _cts = null;
            _readerTask = null;
            _port = null;
        }

        try { cts?.Cancel(); } catch { }

        try
        {
            // Cerrar puerto primero: desbloquea ReadLine() y permite salir del loop.
            if (port != null)
            {
                try
                {
                    if (port.IsOpen)
                    {
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        port.Close();
                    }
                }
                finally
                {
                    port.Dispose();
                }
            }
        }
        catch { }

        // Esperar a que el loop termine (breve)
        try { task?.Wait(1500); } catch { }
        finally { try { cts?.Dispose(); } catch { } }

        StatusChanged?.Invoke("Desconectado.");
    }

    /// <summary>
    /// RequestOnce: POLL “una vez” (no tara, no auto-tara, no zero; solo solicita respuesta)
    /// </summary>
    public void RequestOnce()
    {
        try
        {
            var p = _port;

            if (p is not { IsOpen: true })
            {
                StatusChanged?.Invoke("No conectado (RequestOnce).");
                return;
            }

            // Sends a single "P" with no line ending. The reply arrives through the reader loop,
            // not here.
            p.Write("P");
            StatusChanged?.Invoke("Request enviado (P).");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Error RequestOnce: " + ex.Message);
        }
    }

    private void ReaderLoop(SerialPort port, CancellationToken ct)
    {
        // Se usa ReadLine() porque cada lectura la delimita NL (1 lectura = 1 peso)
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Blocks until NewLine or ReadTimeout. Closing the port from Disconnect makes this
                // throw, which ends the loop.
                var raw = port.ReadLine();
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // ReadLine ya elimina el delimitador, pero por si acaso:
                raw = raw.Trim();

                RawLineReceived?.Invoke(raw);

                if (TryParseWeight(raw, out var kg))
                    WeightReceived?.Invoke(kg);
            }
            catch (TimeoutException)
            {
                // no llegó nada dentro de ReadTimeout, seguimos
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Error leyendo puerto: " + ex.Message);
                // Any error other than a timeout stops the loop for good. Reading again requires
                // another Connect.
                break;
            }
        }
    }

    /// <summary>
    /// Extrae el primer número de la cadena, por ejemplo:
    /// 001.1 kg      -> 1.1
    /// IW-   54.4 kg -> 54.4
    /// ]P             -> false (sin número)
    /// ST,GS,   001.1 kg -> 1.1
    /// </summary>
    public static bool TryParseWeight(string raw, out decimal weight)
    {
        weight = 0;

        raw = raw.Trim();

        // Por si viene con coma decimal (por si acaso)
        var normalized = raw.Replace(',', '.');

        // Solo dígitos + punto, en el orden en que aparecen
        var sb = new StringBuilder();
        var started = false;

        foreach (var ch in normalized)
        {
            if (!started)
            {
                // Only a digit or a sign starts the number; after that, only digits and dots
                // continue it. For example, "ST,GS,   001.1 kg" becomes "ST.GS.   001.1 kg", which
                // gives "001.1", then 1.1.
                if (char.IsDigit(ch) || ch == '-' || ch == '+')
                {
                    started = true;
                    sb.Append(ch);
                }
            }
            else
            {
                if (char.IsDigit(ch) || ch == '.')
                    sb.Append(ch);
                else if (sb.Length == 1 && !char.IsDigit(sb[0]))
                {
                    // A sign with no digit right after it belongs to a label such as "IW-".
                    started = false;
                    sb.Clear();
                }
                else
                    break; // fin del primer número
            }
        }

        if (!started)
            return false;

        // The invariant culture always treats "." as the decimal point, whatever the machine
        // locale. Text with two dots, such as "1.2.3", fails to parse.
        return decimal.TryParse(sb.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out weight);
    }

    public void Dispose() => Disconnect();
}
