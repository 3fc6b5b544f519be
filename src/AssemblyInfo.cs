// Lets the tests set the plug-in's settings (the Plugin config entries are internal).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SakuraSanctuary.Tests")]
