using Xunit;

// The program's singletons (localization, progress, abort flag) are process-wide, as in the
// program itself, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[assembly: TestCollectionOrderer("Tests.LastCollectionOrderer", "Tests")]
