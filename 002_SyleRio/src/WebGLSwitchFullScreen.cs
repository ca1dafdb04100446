/*
 * A component that holds one serialized SetWindowed flag and has no behavior.
 */
using UnityEngine;

public class WebGLSwitchFullScreen : MonoBehaviour
{
	public bool SetWindowed;
}
