/*
 * Each frame, snaps the mouse position onto the RadarChart on this GameObject. When that yields a
 * category and value, moves Place to that item's world position.
 */
using ChartAndGraph;
using UnityEngine;

#pragma warning disable 1591

namespace ChartAndGraph
{
    public class testMarker : MonoBehaviour
    {
        public GameObject Place;
        // Use this for initialization
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {
            RadarChart chart = GetComponent<RadarChart>();
            string category;
            double v;
            if (chart.SnapWorldPointToPosition(Input.mousePosition, out category, out v))
            {
                Vector3 position;

                // When either lookup fails, Place keeps its last position.
                if (chart.ItemToWorldPosition(category, v, out position))
                    Place.transform.position = position;
            }
        }
    }
}
