/*
 * Moves a drawer or barrel lid between a closed pose and an open pose by following a flag object
 * that the container toggles. Configure finds the moving part and creates an inactive flag, which
 * it sets as the container's m_open (clearing m_closed). It then adds this component with per-type
 * offsets. Start records the closed pose relative to the root, and LateUpdate reapplies the pose
 * only when the flag changes.
 */
using UnityEngine;

namespace ClanholdDecor;

public sealed class ContainerOpening : MonoBehaviour
{
    public Transform Moving;
    public GameObject OpenFlag;
    public Vector3 Offset;
    public Vector3 Tilt;
    Vector3 closedPosition;
    Quaternion closedRotation;
    bool opened;
    void Start()
    {
        // Start has no null checks and relies on Configure having set Moving and OpenFlag.
        closedPosition = transform.InverseTransformPoint(Moving.position);
        closedRotation = Quaternion.Inverse(transform.rotation) * Moving.rotation;
        opened = OpenFlag.activeSelf;
        Apply();
    }
    void LateUpdate()
    {
        if (!Moving || !OpenFlag) return;
        var state = OpenFlag.activeSelf;
        if (state == opened) return;
        opened = state;
        Apply();
    }
    void Apply()
    {
        // The offset is in root local space. Example: a barrel lid rises 0.16 and moves back 0.26
        // while tilting -18 degrees about x, applied on top of its closed rotation.
        Moving.position = transform.TransformPoint(closedPosition + (opened ? Offset : Vector3.zero));
        Moving.rotation = transform.rotation * (opened ? Quaternion.Euler(Tilt) * closedRotation : closedRotation);
    }
    internal static Transform Configure(GameObject root, GameObject visual, bool barrel)
    {
        // Single throws unless exactly one child has the expected name.
        var moving = System.Linq.Enumerable.Single(visual.GetComponentsInChildren<Transform>(true),
            t => t.name == (barrel ? "moving_lid" : "moving_drawer"));
        var open = new GameObject("native_container_open_state");
        open.transform.SetParent(root.transform, false);
        open.SetActive(false);
        var container = root.GetComponent<Container>();
        container.m_open = open;
        container.m_closed = null;
        var opening = root.AddComponent<ContainerOpening>();
        opening.Moving = moving;
        opening.OpenFlag = open;
        opening.Offset = barrel ? new Vector3(0f, 0.16f, -0.26f) : new Vector3(0f, 0f, 0.36f);
        opening.Tilt = barrel ? new Vector3(-18f, 0f, 0f) : Vector3.zero;
        return moving;
    }
}
