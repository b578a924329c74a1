// Stand-in cloud server: the app shell's endpoints (the update check of the About page).
namespace CloudServer;

public static class ShellRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        // The latest client version, as the settings name it ("LatestVersion").
        router.Map("webapi", "/app/version", call => new { state = true, version = settings["LatestVersion"] ?? "" }, needsSession: false);
    }
}
