/*
 * Contract for a serial scale connection that reports raw lines, weights and status text through
 * events, with connect, disconnect and a one-time request.
 */
using System.IO.Ports;

namespace SistemaPesaje.Application.Interfaces;

public interface IBasculaService : IDisposable
{
    bool IsConnected { get; }

    event Action<string>? RawLineReceived;

    event Action<decimal>? WeightReceived;

    event Action<string>? StatusChanged;

    void Connect(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, string newLine);

    void Disconnect();

    void RequestOnce();
}
