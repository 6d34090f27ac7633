using System.Runtime.CompilerServices;

// The tests read the importers' JSON with their own entity classes, which are internal.
[assembly: InternalsVisibleTo("Tests")]
