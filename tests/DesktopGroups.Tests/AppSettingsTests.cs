/*
 * Checks that AppSettings keeps positions across Save and Load, rejects malformed stored
 * positions, saves after a rename only when something moved, falls back to defaults for a bad file
 * and drops a picked icon size once Windows' size changes. Every test goes through the file that
 * SettingsFolder redirects to a temporary folder.
 */
using DesktopGroups.Services;

namespace DesktopGroups.Tests;

// One class, so the tests that share the settings file never run at the same time.
public class AppSettingsTests
{
    [Fact]
    public void PositionsSurviveSaveAndLoadAndMatchPathsWhateverTheirCase()
    {
        var settings = new AppSettings();
        settings.SetPosition(@"C:\Users\me\Desktop\Report.docx", 3, 5);
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal((3, 5), loaded.GetPosition(@"c:\users\me\desktop\REPORT.DOCX"));
    }

    [Fact]
    public void StoredPositionThatIsNotTwoIntegersCountsAsNone()
    {
        var settings = new AppSettings();
        // Positions hold "x,y" strings; anything that is not exactly two integers reads back as
        // null, like a path never stored.
        settings.Positions["one"] = "3";
        settings.Positions["word"] = "x,1";
        settings.Positions["three"] = "1,2,3";

        Assert.Null(settings.GetPosition("one"));
        Assert.Null(settings.GetPosition("word"));
        Assert.Null(settings.GetPosition("three"));
        Assert.Null(settings.GetPosition("never placed"));
    }

    [Fact]
    public async Task RenamePositionMovesAPlacedItemAndWritesNothingForAnUnplacedOne()
    {
        // Saves deferred by the other tests land first.
        await Task.Delay(1200);
        // With the file gone, its absence after the wait shows that renaming an unplaced path
        // wrote nothing.
        File.Delete(SettingsFolder.File);
        var settings = new AppSettings();
        settings.Positions[@"C:\d\a.txt"] = "1,2";

        settings.RenamePosition(@"C:\d\unplaced.txt", @"C:\d\renamed.txt");
        await Task.Delay(1200);
        Assert.Null(settings.GetPosition(@"C:\d\renamed.txt"));
        Assert.False(File.Exists(SettingsFolder.File));

        settings.RenamePosition(@"C:\D\A.TXT", @"C:\d\b.txt");
        Assert.Null(settings.GetPosition(@"C:\d\a.txt"));
        // The save after a real rename is deferred, so this polls for the file for up to 50 × 100
        // ms = 5 s before loading it.
        for (var i = 0; i < 50 && !File.Exists(SettingsFolder.File); i++) await Task.Delay(100);
        Assert.Equal((1, 2), AppSettings.Load().GetPosition(@"C:\d\b.txt"));
    }

    [Fact]
    public void MissingOrMalformedFileGivesDefaults()
    {
        // null means no file at all; the other two are text that is not JSON and JSON that
        // deserializes to null.
        foreach (var content in new string?[] { null, "{ not json", "null" })
        {
            File.Delete(SettingsFolder.File);
            if (content is not null) File.WriteAllText(SettingsFolder.File, content);

            var settings = AppSettings.Load();

            Assert.True(settings.HideShellIcons);
            Assert.True(settings.ShowLabels);
            Assert.Equal("name", settings.SortBy);
            Assert.Equal(0, settings.IconSize);
            Assert.Empty(settings.Positions);
        }
    }

    [Fact]
    public void PickedIconSizeIsKeptUntilWindowsSizeDiffersFromTheOneItWasPickedAgainst()
    {
        // On Linux SystemIconSize falls back to 48.
        new AppSettings().SetIconSize(96);
        // SetIconSize persists the size itself, without a separate Save call.
        Assert.Equal(96, AppSettings.Load().IconSize);

        // Baseline 32 differs from the current system size of 48, so Load drops the picked 96 back
        // to 0 and records 48 as the new baseline.
        File.WriteAllText(SettingsFolder.File, """{ "IconSize": 96, "IconSizeBaseline": 32 }""");
        var changed = AppSettings.Load();

        Assert.Equal(0, changed.IconSize);
        Assert.Equal(48, changed.IconSizeBaseline);
    }
}
