// The tests share one Wine desktop, clipboard and pointer, so they run as one collection, one at a time.
[assembly: Xunit.CollectionBehavior(Xunit.CollectionBehavior.CollectionPerAssembly)]
