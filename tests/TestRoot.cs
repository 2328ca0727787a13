using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IconChanger2026.Tests;

/// <summary>
/// Gives each test a fresh data root through ICONCHANGER_TEST_ROOT and removes it afterwards.
/// </summary>
public abstract class TestRoot : IDisposable
{
    protected readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IconChangerTests-" + Guid.NewGuid().ToString("N"))).FullName;

    protected TestRoot() => Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", null);
        Directory.Delete(Root, true);
    }
}
