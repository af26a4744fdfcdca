using System.Runtime.CompilerServices;
using Xunit;

// The audio tests run devices in real time; run one test at a time so they keep up on two cores.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace So2rTests;

internal static class TestSetup
{
    /// <summary>
    /// The tests wait with Thread.Sleep on pool threads while the code under test needs the pool
    /// for its timers and continuations; on two cores the pool would otherwise grow too slowly.
    /// </summary>
    [ModuleInitializer]
    internal static void MorePoolThreads() => ThreadPool.SetMinThreads(32, 32);
}
