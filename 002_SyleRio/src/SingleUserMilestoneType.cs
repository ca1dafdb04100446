/*
 * Color and z rotation in degrees for a single-user milestone marker.
 */
using UnityEngine;

public class SingleUserMilestoneType
{
    public Color Color;
    public float Angle;
}
