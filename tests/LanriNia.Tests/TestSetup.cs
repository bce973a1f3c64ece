using System.Reflection;
using System.Runtime.Loader;

// Tests change process-wide environment variables (the secrets), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriNia.Tests;

public static class TestSetup
{
    /// <summary>
    /// Loads a second copy of the library whose static state (secrets read once, cached
    /// singletons) starts afresh.
    /// </summary>
    public static Assembly FreshLibrary() =>
        new AssemblyLoadContext(null, isCollectible: true).LoadFromAssemblyPath(typeof(LanriNia.Helpers.ConnectionManager).Assembly.Location);

    /// <summary>Calls a public static method of a fresh copy of the library by type and name.</summary>
    public static object? CallInFreshLibrary(string typeName, string methodName)
    {
        var library = FreshLibrary();
        try
        {
            return library.GetType(typeName, throwOnError: true)!.GetMethod(methodName, Type.EmptyTypes)!.Invoke(null, null);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }

    /// <summary>Runs the action with the environment variable set, then puts the old value back.</summary>
    public static void WithEnvironment(string name, string? value, Action action)
    {
        var old = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try { action(); }
        finally { Environment.SetEnvironmentVariable(name, old); }
    }
}
