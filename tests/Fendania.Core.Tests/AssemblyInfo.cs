// The tests share one stand-in server and the process-wide FENDANIA_API_BASE_URL, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
