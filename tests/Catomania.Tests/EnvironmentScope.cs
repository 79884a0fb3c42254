/*
 * Each variable's previous value is saved before it is overwritten, so Dispose can put it back.
 */
namespace Catomania.Tests;

/// <summary>Sets environment variables for one test and restores them when disposed.</summary>
internal sealed class EnvironmentScope : IDisposable
{
    private readonly List<(string Name, string? Value)> _saved = [];

    public EnvironmentScope(params (string Name, string? Value)[] variables)
    {
        foreach (var (name, value) in variables)
        {
            // Captured before the set; a null capture means the variable was unset, and Dispose
            // then removes it again.
            _saved.Add((name, Environment.GetEnvironmentVariable(name)));
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
