using System;
using System.Collections.Generic;
using System.Linq;
using Catomania.Simulation;

namespace Catomania.Input;

/// <summary>
/// Uses the first available provider for each query. Provider order is the priority
/// order, for example a Wayland compositor backend before XWayland and the widget
/// fallback.
/// </summary>
public sealed class CompositeCursorPositionProvider : ICursorPositionProvider, IDisposable
{
    private readonly IReadOnlyList<ICursorPositionProvider> _providers;

    /// <summary>Creates a provider chain with higher priority items first.</summary>
    public CompositeCursorPositionProvider(IEnumerable<ICursorPositionProvider> providers)
    {
        // The sequence is copied once, so later changes to the caller's collection or a lazy query
        // cannot alter the priority order.
        _providers = providers.ToArray();
    }

    /// <inheritdoc />
    public string Name => string.Join(", ", _providers.Select(provider => provider.Name));

    /// <summary>Name of the provider used by the last successful query.</summary>
    public string? ActiveProviderName { get; private set; }

    /// <inheritdoc />
    public bool IsAvailable => _providers.Any(provider => provider.IsAvailable);

    /// <inheritdoc />
    public bool TryGetPosition(out ScreenPoint position)
    {
        // The first provider that is available and yields a point wins; later providers are
        // consulted only when earlier ones fail.
        foreach (var provider in _providers)
        {
            if (provider.IsAvailable && provider.TryGetPosition(out position))
            {
                ActiveProviderName = provider.Name;
                return true;
            }
        }

        // Cleared on failure, so a stale name is never shown after every provider has failed.
        ActiveProviderName = null;
        position = ScreenPoint.Zero;
        return false;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only providers implementing IDisposable are disposed, including the fallback if it ever
        // does.
        foreach (var disposable in _providers.OfType<IDisposable>())
        {
            disposable.Dispose();
        }
    }
}
