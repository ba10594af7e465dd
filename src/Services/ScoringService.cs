/*
 * Turns test results into scores. Each category averages its result points, the overall score
 * weights up to seven categories, and the grade bands the overall value. Thermal comes from the
 * inspection's stored ThermalScore, which ThermalScoreFromStress can compute from one stress test.
 */
using ValvoDex.Models;

namespace ValvoDex.Services;

/// <summary>
/// Deterministic health scoring. Category score = average of gradable test points
/// (Pass=100, Warning=60, Fail=0, Skipped excluded). Overall = weighted sum
/// renormalised over the categories that have results.
/// </summary>
public class ScoringService
{
    /// <summary>
    /// Skipped and any other value map to NaN, which CategoryScore then filters out.
    /// </summary>
    public double PointsFor(TestResult r) => r switch
    {
        TestResult.Pass => 100,
        TestResult.Warning => 60,
        TestResult.Fail => 0,
        _ => double.NaN
    };

    public double? CategoryScore(IEnumerable<InspectionResult> results, TestCategory category)
    {
        var pts = results.Where(x => x.Category == category)
            .Select(x => PointsFor(x.Result))
            .Where(p => !double.IsNaN(p))
            .ToList();
        // Example: Pass, Warning and Fail give (100 + 60 + 0) / 3 = 53.33; a category with no
        // gradable results returns null.
        return pts.Count == 0 ? null : Math.Round(pts.Average(), 2);
    }

    public (double? Score, string? Grade) ComputeOverall(Inspection inspection, IEnumerable<InspectionResult> results)
    {
        var rs = results.ToList();
        // The weights sum to 1.0; categories with a null score are dropped and the remaining
        // weights renormalised.
        var weights = new (double? Score, double Weight)[]
        {
            (CategoryScore(rs, TestCategory.Battery), 0.20),
            (CategoryScore(rs, TestCategory.Display), 0.18),
            (CategoryScore(rs, TestCategory.Signal), 0.15),
            (CategoryScore(rs, TestCategory.Performance), 0.15),
            (CategoryScore(rs, TestCategory.Camera), 0.12),
            (CategoryScore(rs, TestCategory.Connectivity), 0.10),
            (inspection.ThermalScore, 0.10),
        };

        double sum = 0, wSum = 0;
        foreach (var (score, w) in weights)
        {
            if (score is null) continue;
            sum += score.Value * w;
            wSum += w;
        }
        if (wSum == 0) return (null, null);
        // Example: with only Battery at 100 and Display at 50, (20 + 9) / 0.38 = 76.32, which is
        // grade B; with no scores at all, both returned values are null.
        var overall = Math.Round(sum / wSum, 2);
        return (overall, GradeFor(overall));
    }

    /// <summary>
    /// Bands are checked from the top, so exactly 85 is A and 94.99 is also A.
    /// </summary>
    public string GradeFor(double score) => score switch
    {
        >= 95 => "A+",
        >= 85 => "A",
        >= 70 => "B",
        >= 50 => "C",
        _ => "D",
    };

    /// <summary>
    /// Any string other than the five grades returns "Ungraded".
    /// </summary>
    public static string GradeMeaning(string grade) => grade switch
    {
        "A+" => "Like New",
        "A" => "Excellent",
        "B" => "Good",
        "C" => "Fair",
        "D" => "Poor",
        _ => "Ungraded"
    };

    /// <summary>Turn stress-test telemetry into a thermal/performance verdict.</summary>
    public double ThermalScoreFromStress(StressTest st)
    {
        // Example: a peak of 47 with throttling and a 30% drop gives 100 - 25 - 20 - 15 = 40. The
        // drop penalty is half the percentage, capped at 20, and the result never goes below 0.
        double score = 100;
        var peak = st.MaxTempC ?? 0;
        if (peak >= 50) score -= 45;
        else if (peak >= 45) score -= 25;
        else if (peak >= 40) score -= 10;
        if (st.ThrottlingDetected) score -= 20;
        score -= Math.Min(20, (st.PerformanceDropPct ?? 0) / 2.0);
        return Math.Max(0, Math.Round(score, 2));
    }
}
