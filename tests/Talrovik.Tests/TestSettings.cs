using Xunit;

// The tests share one stand-in server, one settings folder and the app's singleton services, so
// the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
