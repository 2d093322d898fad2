// Global, Core and the Engine are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
