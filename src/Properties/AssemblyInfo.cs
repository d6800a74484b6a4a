[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NorveRen.Tests")]
