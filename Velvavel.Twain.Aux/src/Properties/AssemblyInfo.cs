// Samples.Shared writes multi-page TIFF with the Aux TIFF writer where GDI+ cannot add frames.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Velvavel.Twain.Samples.Shared")]
