/*
 * Importing a legacy .ctl as MainWindow.TryImportLegacyCtl does: CtlImporter.Import on text built
 * here gives a Show with the mapped cells, review items (and column notes) for what it could not
 * map; a broken timestamp makes Import throw, which the App shows as its read error.
 */
using Xunit;
using ZALNOLIN.Core.Legacy;

namespace ZALNOLIN.Core.Tests;

public class LegacyImportTests
{
    [Fact]
    public void Ctl_imports_to_a_show_with_review_items_for_unmapped_commands()
    {
        var result = CtlImporter.Import("header line\r\n0:01.0 010-003 054-002\n0:02.5 999-001 bad\n");

        Assert.Equal(3, result.Show.GetOrCreateCell("Peacock", 10).Water);
        Assert.Equal(26, result.Show.TotalCols);
        Assert.Equal([10, 25], result.ReviewItems.Select(r => r.Column));
        Assert.Equal("999-001", result.ReviewItems[1].Token);
        Assert.StartsWith("054-002", result.Show.Notes[10]);
    }

    [Fact]
    public void Broken_timestamp_gives_the_importers_error()
    {
        Assert.Throws<OverflowException>(() => CtlImporter.Import("99999999999:00.0 010-003\n"));
    }
}
