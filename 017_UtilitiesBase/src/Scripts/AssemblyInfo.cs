using System.Runtime.CompilerServices;

// The tests build the internal script runners and services directly, as the container would.
[assembly: InternalsVisibleTo("UtilitiesBase.Tests")]
