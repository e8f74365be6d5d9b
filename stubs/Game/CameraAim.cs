// Stand-in for the host game's CameraAim: turns the local player's view toward a point for a while.
using UnityEngine;

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    private Vector3 target;
    private float timer;
    private float speed;
    private int priority;
    private GameObject owner;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // Looks at position for the next `time` seconds, turning at `speed` radians per second. A request from another
    // object only takes over while it has at least the current one's priority; the same object can always renew.
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        if (timer > 0f && obj != owner && priority < this.priority)
        {
            return;
        }
        target = position;
        timer = time;
        this.speed = speed;
        this.priority = priority;
        owner = obj;
    }

    private void LateUpdate()
    {
        if (timer <= 0f)
        {
            return;
        }
        timer -= Time.deltaTime;
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null || local.localCamera == null)
        {
            return;
        }
        Transform view = local.localCamera.GetOverrideTransform();
        Vector3 toTarget = target - view.position;
        if (toTarget.sqrMagnitude < 1e-6f)
        {
            return;
        }
        Vector3 forward = Vector3.RotateTowards(view.forward, toTarget.normalized, speed * Time.deltaTime, 0f);
        view.rotation = Quaternion.LookRotation(forward, Vector3.up);
    }
}
