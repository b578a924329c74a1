// Stand-in cloud server: collects the endpoint groups. Each group is a static class named
// "...Routes" in its own file, with a method Map(Router, IConfiguration).
using System.Reflection;

namespace CloudServer;

public static class Routes
{
    public static void MapAll(Router router, IConfiguration settings)
    {
        var groups = typeof(Routes).Assembly.GetTypes()
            .Where(t => t != typeof(Routes) && t.Name.EndsWith("Routes", StringComparison.Ordinal))
            .Select(t => t.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, new[] { typeof(Router), typeof(IConfiguration) }))
            .Where(m => m != null);
        foreach (var map in groups)
        {
            map!.Invoke(null, new object[] { router, settings });
        }
    }

    /// <summary>Unix seconds, the time format the client reads.</summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
