using Xunit;

// The program is a process-wide singleton (Exec and its directors), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
