// The host stand-in keeps the person's picks, answers and raised events in one static session:
// tests that build models run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
