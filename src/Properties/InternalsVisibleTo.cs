// Lets the tests reach the add-in's internal services (the licence gate, the usage log...).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MelteLor.Tests")]
