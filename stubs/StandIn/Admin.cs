// Stands in for the cloud project's `tvpal-admin` server function (being written, issue 7).

using System.Text.Json.Nodes;

namespace StandIn;

public static class Admin
{
    public static (int Status, object? Body) Run(CloudState state, string userId, JsonObject body) => (404, null);
}
