using Xunit;

// PlatformServices.ThreadService is one static for the whole process: tests that install the stand-in run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
