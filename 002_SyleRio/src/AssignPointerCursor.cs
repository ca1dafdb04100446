/*
 * Asks the PointerCursor singleton to attach hover handling to this object's children at Start.
 */
using UnityEngine;

public class AssignPointerCursor : MonoBehaviour
{
    void Start()
    {
        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);
    }
}
