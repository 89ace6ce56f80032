using Xunit;

// The library keeps its settings, session and language in static state, as the host programs do.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
