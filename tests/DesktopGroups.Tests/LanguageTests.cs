/*
 * Checks L.T: an unknown key comes back as its own text, still formatted with any arguments, and
 * the language is picked from CurrentUICulture on each call, Russian for ru and English for any
 * other culture, before placeholders are filled.
 */
using System.Globalization;
using DesktopGroups.Services;

namespace DesktopGroups.Tests;

public class LanguageTests
{
    [Fact]
    public void UnknownKeyComesBackAsItself()
    {
        Assert.Equal("no.such.key", L.T("no.such.key"));
        // The key itself serves as the format string, so {0} becomes 7.
        Assert.Equal("no.such.key 7", L.T("no.such.key {0}", 7));
    }

    [Fact]
    public void RussianUiCultureGivesRussianAndAnyOtherGivesEnglish()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
        Assert.Equal("Выйти из приложения", L.T("app.exit"));

        CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
        Assert.Equal("Quit", L.T("app.exit"));
    }

    [Fact]
    public void PlaceholdersAreFilledAfterTheLanguageIsChosen()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        Assert.Equal("Couldn't open \"a.txt\".\n\nAccess denied", L.T("error.open", "a.txt", "Access denied"));

        CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
        Assert.Equal("Не удалось открыть «a.txt».\n\nAccess denied", L.T("error.open", "a.txt", "Access denied"));
    }
}
