// The data, audit and UI tests share process-wide state (the profile folder override, the host's main
// thread and Essentials), so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
