using Xunit;

// Die Oberfläche hält prozessweiten Zustand (Anwendung, Themes, Lizenz); die Testklassen laufen darum nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
