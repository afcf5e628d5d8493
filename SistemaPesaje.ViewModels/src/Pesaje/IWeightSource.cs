using System;

namespace SistemaPesaje.ViewModels.Pesaje;

/// <summary>
/// Source of scale weights: live readings and the weight once it holds steady.
/// </summary>
public interface IWeightSource
{
    event Action<decimal>? LiveWeight;
    event Action<decimal>? StableWeight;

    void Start();
    void Stop();
    void Reset();
}
