using MelonLoader;
using PSYCHOPATH;

[assembly: MelonInfo(typeof(PSYCHOPATHMod), "PSYCHOPATH", "1.0.0", "PSYCHOPATH")]
[assembly: MelonGame]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
