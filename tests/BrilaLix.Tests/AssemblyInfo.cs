using Xunit;

// The registry, the data folder and VirtDiskTree are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
