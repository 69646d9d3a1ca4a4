/*
 * Checks Turkish lookups, including placeholders that move position and English fallback.
 */
using Xunit;

// L.Lang and launcher.json are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fifa09Launcher.Tests;

public class LTests
{
    [Fact]
    public void TurkishLookupMovesPlaceholdersAndFallsBackToEnglish()
    {
        L.Lang = "tr";
        try
        {
            Assert.Equal("Ekran", L.T("Display"));
            Assert.Equal("İndiriliyor… %42", L.F("Downloading… {0}%", 42));
            Assert.Equal("Not in the table", L.T("Not in the table"));
        }
        finally { L.Lang = "en"; }
    }
}
