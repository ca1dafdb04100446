/*
 * Shows a red frames-per-second label near the top-left corner through OnGUI, refreshed by a
 * looping Start coroutine; while the time scale is not 1 the label reads Pause.
 */
using System.Collections;
using UnityEngine;

public class Fps : MonoBehaviour
{
	string label = "";
	float count;

	IEnumerator Start()
	{
		GUI.depth = 2;
        guiStyle.fontSize = 25;
        guiStyle.normal.textColor = Color.red;

        while (true)
		{
			if (Time.timeScale == 1)
			{
				yield return new WaitForSeconds(0.1f);
				// This is one frame's rate, not an average: a deltaTime of 0.02 gives 50.
				count = (1 / Time.deltaTime);
				label = "FPS :" + (Mathf.Round(count)).ToString();
			}
			else
			{
				label = "Pause";
			}
			yield return new WaitForSeconds(0.5f);
		}
	}

    GUIStyle guiStyle = new GUIStyle();

    void OnGUI()
    {
        GUI.Label(new Rect(5, 40, 100, 25), label, guiStyle);
    }
}
