// The tests reach the internal helpers of the add-in (readers and parsers behind its windows).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MelteLor.Tests")]
