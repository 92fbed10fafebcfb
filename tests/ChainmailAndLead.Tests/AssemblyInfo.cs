using Xunit;

// The stand-in engine keeps its scene in static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
