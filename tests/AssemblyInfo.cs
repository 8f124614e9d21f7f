// The tests share the user's certificate stores and the stand-ins' fixed ports, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
