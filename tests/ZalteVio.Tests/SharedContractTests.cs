/*
 * Tests values computed on shared contract types: the sales priority label of a company, the share
 * of scrape jobs that have reached a final state, and the query string built from a company
 * filter.
 */
using System.Globalization;
using ZalteVio.Shared;

namespace ZalteVio.Tests;

public class SharedContractTests
{
    /// <summary>
    /// Going by the trailing sums, a phone adds 35, a missing website 30, a 4.0 rating 15 and Bursa
    /// 5; 70 gives Yüksek, 45 and 65 give Orta, and 35 gives Düşük.
    /// </summary>
    [Theory]
    [InlineData("555", "", null, 0, "", "Orta")]          // 35 + 30 = 65
    [InlineData("555", "", null, 0, "Bursa", "Yüksek")]   // 70
    [InlineData("", "", 4.0, 0, "", "Orta")]              // 30 + 15 = 45
    [InlineData("", "x.com", 4.0, 20, "", "Düşük")]       // 10 + 15 + 10 = 35
    [InlineData("", "", 3.9, 19, "Bursa", "Düşük")]       // 30 + 5 = 35
    public void SalesPriorityFollowsItsThresholds(string phone, string website, double? rating, int reviews, string province, string expected)
    {
        var company = new CompanyDto { Phone = phone, Website = website, Rating = rating, ReviewCount = reviews, Province = province };

        Assert.Equal(expected, company.SalesPriority);
    }

    [Fact]
    public void ProgressCountsFinalStatesAndIsZeroWithoutJobs()
    {
        // Done and Error count as final, so 4 of 8 jobs gives 50.0.
        Assert.Equal(50.0, new ScrapeStatusResponse { Done = 3, Error = 1, Pending = 4 }.Progress);
        // Cancelled is final too: 1 of 3 jobs is rounded to one decimal, 33.3.
        Assert.Equal(33.3, new ScrapeStatusResponse { Cancelled = 1, Running = 2 }.Progress);
        // With no jobs, progress is 0 instead of a division by zero.
        Assert.Equal(0, new ScrapeStatusResponse().Progress);
    }

    [Fact]
    public void QueryStringEscapesValuesWritesInvariantNumbersAndPagesOnlyWhenAsked()
    {
        var previous = CultureInfo.CurrentCulture;
        // Turkish culture writes 4.5 as "4,5", so the expected "4.5" shows that numbers are
        // formatted with the invariant culture.
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try
        {
            var query = new CompanyQueryView
            {
                Search = "kafe & çay", Province = "İstanbul", Contact = ContactFilter.HasPhone, MinRating = 4.5, Page = 3, PageSize = 50
            };

            // Values are percent-encoded as UTF-8 (a space as %20, & as %26, İ as %C4%B0). Unset
            // filters are left out, while sortBy and sortDirection always appear with their
            // defaults created_utc and DESC.
            Assert.Equal(
                "?search=kafe%20%26%20%C3%A7ay&province=%C4%B0stanbul&contact=HasPhone&minRating=4.5&sortBy=created_utc&sortDirection=DESC&page=3&pageSize=50",
                query.ToQueryString(includePage: true));
            Assert.Equal(
                "?search=kafe%20%26%20%C3%A7ay&province=%C4%B0stanbul&contact=HasPhone&minRating=4.5&sortBy=created_utc&sortDirection=DESC",
                query.ToQueryString(includePage: false));
        }
        finally
        {
            // Restoring the culture in finally stops the Turkish culture from leaking into later
            // code on this thread.
            CultureInfo.CurrentCulture = previous;
        }
    }
}
