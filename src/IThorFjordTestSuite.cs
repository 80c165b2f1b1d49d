namespace ThorFjordValidation;

/// <summary>A Thor's Fjord mod's gameplay test suites, which the validation coordinator runs through SMAPI's mod API.</summary>
public interface IThorFjordTestSuite
{
    IReadOnlyList<string> GetTestSuiteIds();

    IReadOnlyList<string> GetTestDependencies(string suiteId);

    /// <summary>
    /// Each stage reports its outcome as string fields keyed by name; Cleanup reports nothing.
    /// </summary>
    IDictionary<string, string> Preflight(string suiteId);

    IDictionary<string, string> Setup(string suiteId);

    IDictionary<string, string> Update(string suiteId);

    IDictionary<string, string> Verify(string suiteId);

    void Cleanup(string suiteId);
}
