// Stand-in assembly attributes: lets the mod and its tests see the stand-ins' internals.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Lightless")]
[assembly: InternalsVisibleTo("Lightless.Tests")]
[assembly: InternalsVisibleTo("Example")]
