// Stand-in for Unity's UnityEngine.AI NavMeshAgent and NavMeshObstacle: setting holders; there is no
// navigation mesh, so nothing is steered or carved.
namespace UnityEngine.AI;

public enum NavMeshObstacleShape
{
    Capsule = 0,
    Box = 1,
}

public sealed class NavMeshAgent : Behaviour
{
    // Unity's default agent speed.
    public float speed { get; set; } = 3.5f;
}

public sealed class NavMeshObstacle : Behaviour
{
    // Unity's defaults for a new obstacle.
    public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    public bool carving { get; set; }
    public bool carveOnlyStationary { get; set; } = true;
}
