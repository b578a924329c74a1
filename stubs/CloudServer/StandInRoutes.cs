// Stand-in cloud server: endpoints that only the stand-in has, for its own checks.
namespace CloudServer;

public static class StandInRoutes
{
    public static void Map(Router router, IConfiguration settings)
    {
        router.Map("local", "/standin/ping", call => new { state = true, users = call.Store.Data.Users.Count }, needsSession: false);

        // Plays a finished sign-in for a user (by name); answers the cookie the client would keep.
        router.Map("local", "/standin/session", call =>
        {
            var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
            return user == null
                ? new { state = false, cookie = "" }
                : new { state = true, cookie = Store.CookieHeader(call.Store.CreateSession(user.UserId)) };
        }, needsSession: false);

        // Drops every session of a user (by name), as when the service ends a login.
        router.Map("local", "/standin/expire", call =>
        {
            lock (call.Store.Lock)
            {
                var user = call.Store.Data.Users.Values.FirstOrDefault(u => u.UserName == call.Arg("user"));
                foreach (var seid in call.Store.Data.Sessions.Where(s => s.Value.UserId == user?.UserId).Select(s => s.Key).ToList())
                {
                    call.Store.Data.Sessions.Remove(seid);
                }
            }
            call.Store.Save();
            return new { state = true };
        }, needsSession: false);
    }
}
