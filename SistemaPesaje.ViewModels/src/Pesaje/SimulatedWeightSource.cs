using System;
using System.Timers;

namespace SistemaPesaje.ViewModels.Pesaje;

/// <summary>
/// Simulated scale: a 200 ms timer emits live weights and freezes once the weight has not changed
/// for 3 seconds.
/// </summary>
public sealed class SimulatedWeightSource : IWeightSource
{
    public event Action<decimal>? LiveWeight;
    public event Action<decimal>? StableWeight;

    private readonly System.Timers.Timer _timer;
    private readonly Random _rnd = new Random();

    private decimal _current;
    private DateTime _lastChangeUtc;
    private bool _frozen;

    public SimulatedWeightSource()
    {
        _timer = new System.Timers.Timer(200);
        // Elapsed fires on a thread-pool thread, so LiveWeight and StableWeight subscribers run
        // off the UI thread.
        _timer.Elapsed += (_, __) => Tick();
        Reset();
    }

    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();

    public void Reset()
    {
        // peso base “estable” (aprox. 5 a 30 kg)
        _current = _rnd.Next(5, 30) + (decimal)_rnd.NextDouble();
        // Reset restarts the 3-second stability window, so a fresh weight cannot freeze on the
        // first tick.
        _lastChangeUtc = DateTime.UtcNow;
        _frozen = false;
    }

    private void Tick()
    {
        // Once frozen, StableWeight is not raised again until Reset clears the flag.
        if (_frozen)
        {
            // si ya se congeló, seguimos emitiendo el mismo peso
            LiveWeight?.Invoke(_current);
            return;
        }

        // a veces cambia el peso un poquito durante la inspección
        if (_rnd.Next(0, 100) < 5)
        {
            // NextDouble is in [0,1), so delta lies in [-0.1, 0.1) kg.
            var delta = (decimal)(_rnd.NextDouble() * 0.2 - 0.1); // ±0.1kg
            // The weight never goes below zero.
            _current = Math.Max(0, _current + delta);
            _current = Math.Round(_current, 3);
            // Only a tick that changes the weight restarts the stability window; about 95% of
            // ticks leave it untouched, so 3 unchanged seconds (15 ticks) come after about 5 s.
            _lastChangeUtc = DateTime.UtcNow;
        }

        LiveWeight?.Invoke(_current);

        // reglas tipo: si no cambió en 3s -> congelar
        if ((DateTime.UtcNow - _lastChangeUtc).TotalSeconds >= 3)
        {
            _frozen = true;
            StableWeight?.Invoke(_current);
        }
    }
}
