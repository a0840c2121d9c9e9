using ValteBex.Core;
using ValteBex.Map;
using ValteBex.World;

namespace ValteBex.Trains;

public static class TrackRouteFinder
{
    /// <summary>
    /// Breadth-first search over only the edges owned by companyId, so the returned edges run in
    /// order from 'from' to 'to' with the fewest hops. It returns null when the company owns no
    /// edges (even if from equals to) or when 'to' is unreachable, and an empty list when from
    /// equals to.
    /// </summary>
    public static List<MapEdge>? FindPath(GameState state, Guid companyId, HexCoordinate from, HexCoordinate to)
    {
        var ownedEdges = state.World.Edges.Where(e => e.OwnerCompanyId == companyId).ToList();
        if (ownedEdges.Count == 0)
        {
            return null;
        }

        // Lists each edge under both endpoints, so track can be travelled in either direction.
        var adjacency = ownedEdges
            .SelectMany(edge => new[] { (edge.A, edge), (edge.B, edge) })
            .GroupBy(item => item.Item1)
            .ToDictionary(group => group.Key, group => group.Select(item => item.edge).ToList());

        var queue = new Queue<HexCoordinate>();
        // Also serves as the visited set; marking nodes when they are enqueued keeps each one
        // queued once, so its first recorded predecessor lies on a shortest route.
        var previous = new Dictionary<HexCoordinate, HexCoordinate?>();
        var previousEdge = new Dictionary<HexCoordinate, MapEdge>();
        queue.Enqueue(from);
        previous[from] = null;

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            if (node.Equals(to))
            {
                break;
            }

            if (!adjacency.TryGetValue(node, out var edges))
            {
                continue;
            }

            foreach (var edge in edges)
            {
                // The neighbour is whichever endpoint is not the current node.
                var next = edge.A.Equals(node) ? edge.B : edge.A;
                if (previous.ContainsKey(next))
                {
                    continue;
                }

                queue.Enqueue(next);
                previous[next] = node;
                previousEdge[next] = edge;
            }
        }

        if (!previous.ContainsKey(to))
        {
            return null;
        }

        var path = new List<MapEdge>();
        var current = to;
        // Walks back through the recorded edges. Example: with edges X-Y and Y-Z and a search from
        // X to Z, this collects [Y-Z, X-Y], which the reverse turns into [X-Y, Y-Z].
        while (!current.Equals(from))
        {
            var prev = previous[current];
            if (prev == null)
            {
                break;
            }

            if (!previousEdge.TryGetValue(current, out var edge))
            {
                return null;
            }

            path.Add(edge);
            current = prev.Value;
        }

        path.Reverse();
        return path;
    }
}
