using Xunit;

// The Android stand-in and the app's managers keep process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
