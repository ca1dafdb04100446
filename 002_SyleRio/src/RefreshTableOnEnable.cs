/*
 * Refetches the assigned table's items every time this object is enabled.
 */
using UnityEngine;

public class RefreshTableOnEnable : MonoBehaviour
{
    public Table Table;

    public void OnEnable()
    {
        Table.FetchItems();
    }
}
