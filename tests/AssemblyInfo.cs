// The library keeps its state in static classes (PocetniParametri, SigningFunctions), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
