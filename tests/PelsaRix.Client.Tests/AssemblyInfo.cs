using Xunit;

// The language test switches the process-wide culture, and the API tests share one stand-in and
// one TokenStore: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
