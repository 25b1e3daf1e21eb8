using Xunit;

// The program keeps static state (log, upload queue, crash reporter), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
