// The tests share Program's static settings and one display, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
