using Xunit;

// Every part of the plugin and the engine stand-in keeps static state, as a game process does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
