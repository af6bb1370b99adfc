/*
 * Job counts per state, with total and progress recomputed on each read.
 */
namespace ZalteVio.Shared;

public sealed record ScrapeStatusResponse
{
    public int Pending { get; init; }
    public int Running { get; init; }
    public int Done { get; init; }
    public int Error { get; init; }
    public int Cancelled { get; init; }
    public int TotalJobs => Pending + Running + Done + Error + Cancelled;
    /// <summary>
    /// Finished share as a percent to one decimal: Done 3, Error 1, Pending 2 gives 4/6*100 = 66.7;
    /// a zero total gives 0.
    /// </summary>
    public double Progress => 
        TotalJobs != 0 
            ? Math.Round((double)(Done + Error + Cancelled) / TotalJobs * 100, 1) 
            : 0;
    public int CompanyCount { get; init; }
    public List<RunningJobDto> RunningJobs { get; init; } = [];
}
