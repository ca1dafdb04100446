/*
 * Marks a Graphic's vertices dirty every frame so its mesh and any mesh effects are rebuilt
 * continuously.
 */
using UnityEngine;
using UnityEngine.UI;

public class SetDirty : MonoBehaviour 
{
    public Graphic m_graphic;

    /// <summary>
    /// Reset runs when the component is added or reset in the editor, picking up a Graphic on the
    /// same object.
    /// </summary>
    void Reset() 
    {
        m_graphic = GetComponent<Graphic>();
    }

    void Update()
    {
        m_graphic.SetVerticesDirty();
    }
}
