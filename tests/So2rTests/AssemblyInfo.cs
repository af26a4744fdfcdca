using Xunit;

// The audio tests run devices in real time; run one test at a time so they keep up on two cores.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
