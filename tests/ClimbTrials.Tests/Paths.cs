namespace ClimbTrials.Tests;

// Where the repository's files are, found from the test's own folder.
public static class Paths
{
    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        string at = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(at, "everest.yaml")))
            at = Path.GetDirectoryName(at);
        return at;
    }
}
