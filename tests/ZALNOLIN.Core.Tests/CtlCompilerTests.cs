/*
 * Checks the version suffix on the header line and that water cells at columns 5 and 15 come out
 * stamped 00:00.5 and 00:01.5, one tenth of a second per column.
 */
using Xunit;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Tests;

public class CtlCompilerTests
{
    [Fact]
    public void Water_cells_compile_to_timed_level_and_off_commands()
    {
        var show = new Show { TotalCols = 30 };
        show.GetOrCreateCell("Ring 1 -> A", 5).Water = 3;
        show.GetOrCreateCell("Ring 1 -> A", 15).Water = 0;

        var lines = new CtlCompiler(show, "1.0").Compile().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.EndsWith("v1.0", lines[0]);
        Assert.Contains(lines, l => l.StartsWith("00:00.5 ") && l.Contains("001-019"));
        Assert.Contains(lines, l => l.StartsWith("00:01.5 ") && l.Contains("001-016"));
    }
}
