// Several tests redirect the console, which is shared by the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
