// Tests share the engine stand-in's static state (objects, time, network manager): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
