global using Xunit;

// Loc.Current is process-wide: test classes run one after another so none sees another's language.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
