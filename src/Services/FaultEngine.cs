/*
 * Checks three rules against inspection results and stress-test telemetry and returns one
 * prediction for each rule that fires: weak signal, overheating or fast battery drain. Each rule
 * finds a value by category and test key, compares it with a threshold, and picks one of two
 * confidence levels using a stricter threshold. Build turns the rule's fixed causes into a JSON
 * string and stamps the rule-set version. An empty list means no rule fired.
 */
using System.Globalization;
using ValvoDex.Models;

namespace ValvoDex.Services;

/// <summary>
/// Rule-based symptom → fault prediction. Evaluates measured results and stress
/// telemetry against rules and predicts the likely fault with its probable causes.
/// Pure & synchronous.
/// </summary>
public class FaultEngine
{
    public const string Version = "rules-1.0";

    public List<FaultPrediction> Analyze(Inspection inspection,
        IEnumerable<InspectionResult> results, IEnumerable<StressTest> stressTests)
    {
        // Both inputs are materialized once so each rule can scan them again without enumerating
        // the source again.
        var rs = results.ToList();
        var st = stressTests.ToList();
        var preds = new List<FaultPrediction>();

        // ---- Signal: weak
        var sig = rs.FirstOrDefault(r => r.Category == TestCategory.Signal && r.TestKey == "signal_strength")?.ValueNumeric;
        // Fires below -100, with 65% confidence at -105 and 90% at -115; a missing result or a
        // null value fires nothing.
        if (sig is { } v && v < -100)
            preds.Add(Build("weak_signal", "Weak mobile signal", "RF / antenna subsystem",
                new[] { ("Antenna", 0.4), ("RF IC", 0.3), ("Power amplifier", 0.2), ("SIM seating", 0.1) },
                v < -110 ? 90 : 65,
                "Inspect antenna connections and the RF section; reseat the SIM and retest."));

        // ---- Thermal: overheating
        double peak = st.Where(s => s.MaxTempC is not null).Select(s => s.MaxTempC!.Value).DefaultIfEmpty(0).Max();
        // A missing battery temperature counts as 0, and peak is 0 when no stress test has
        // MaxTempC, so missing data alone never fires this rule.
        var batTemp = rs.FirstOrDefault(r => r.Category == TestCategory.Battery && r.TestKey == "temperature")?.ValueNumeric ?? 0;
        // Either a stress peak above 45 or a battery reading above 42 fires. Only a stress peak
        // above 50 raises confidence to 90, so a peak of 48 with a battery reading of 44 gives 65.
        if (peak > 45 || batTemp > 42)
            preds.Add(Build("overheating", "Device overheating under load", "Thermal / power subsystem",
                new[] { ("Battery", 0.35), ("PMIC", 0.25), ("CPU overload", 0.25), ("Board-level short", 0.15) },
                peak > 50 ? 90 : 65,
                "Run battery + charging stress tests; check the PMIC and inspect for board-level shorts."));

        // ---- Battery: fast drain
        var drain = rs.FirstOrDefault(r => r.Category == TestCategory.Battery && r.TestKey == "standby_drain_pct_hr")?.ValueNumeric;
        // Drain above 3 fires: a value of 4 gives 60% confidence and a value of 7 gives 88%.
        if (drain is { } d && d > 3)
            preds.Add(Build("fast_drain", "Fast battery drain", "Battery / power management",
                new[] { ("Aging battery", 0.5), ("Background processes", 0.3), ("Charging circuit", 0.2) },
                d > 6 ? 88 : 60,
                "Check battery health and cycle count; review background apps; inspect the charging circuit."));

        return preds;
    }

    private FaultPrediction Build(string key, string label, string fault,
        (string cause, double weight)[] causes, double confidence, string recommendation)
    {
        // Builds the JSON array by hand, writing weights in the invariant culture so 0.4 never
        // appears as 0,4.
        var poss = "[" + string.Join(",", causes.Select(c =>
            $"{{\"cause\":\"{c.cause}\",\"weight\":{c.weight.ToString(CultureInfo.InvariantCulture)}}}")) + "]";
        return new FaultPrediction
        {
            SymptomKey = key,
            SymptomLabel = label,
            PredictedFault = fault,
            ConfidencePct = confidence,
            PossibleCausesJson = poss,
            Recommendation = recommendation,
            EngineVersion = Version
        };
    }
}
