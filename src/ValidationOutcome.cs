/*
 * Reduces per-step states to one verdict: any failure-type state gives FAILED, otherwise all must
 * be PASSED, and an empty input gives INCOMPLETE.
 */
namespace ThorFjordValidation;

internal static class ValidationOutcome
{
    public static string Aggregate(IEnumerable<string> states)
    {
        string[] values = states.ToArray();
        if (values.Any(value => value is "FAILED" or "ABORTED" or "MISSING_SUITE_API"))
            return "FAILED";
        return values.Length == 0 || values.Any(value => value != "PASSED") ? "INCOMPLETE" : "PASSED";
    }
}
