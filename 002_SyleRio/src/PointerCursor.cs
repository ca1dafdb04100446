/*
 * Keeps the mouse cursor in step with UI hovering and scene state. The hover methods attach a
 * HoverEvents component to each Selectable, choosing Text for input fields and Hand otherwise, and
 * copy the shared cursorMode onto it. SetCursor maps a Type to a texture and hotspot through
 * Cursor.SetCursor and records it. SetCursorForScene picks the exercise textures by scene name.
 * The object survives scene loads.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Singleton to manage the mouse cursor.
/// </summary>
public class PointerCursor : Singleton<PointerCursor>
{
    public Texture2D cursorTextureDefault;
    public Texture2D cursorTextureHand;
    public Texture2D cursorTextureHandDrag;
    public Texture2D cursorTextureHandHold;
    public Texture2D cursorTextureText;
    public Texture2D cursorTextureExercise;
    public Texture2D cursorTextureExercise3D;
    public CursorMode cursorMode = CursorMode.Auto;
    /// <summary>
    /// Hotspots are pixel offsets from the texture's top-left corner where clicks register;
    /// hotSpotHand is also passed when restoring the system cursor.
    /// </summary>
    public Vector2 hotSpotHand = new Vector2(6, 1);
    public Vector2 hotSpotText = new Vector2(6, 8);
    public Vector2 hotSpotEx = new Vector2(16, 16);
    public Vector2 hotSpotHandDrag = new Vector2(16, 16);
    public Vector2 hotSpotHandHold = new Vector2(16, 16);

    /// <summary>
    /// Only SetCursor updates this; SetCursorForScene changes the visible cursor without touching
    /// it, so the two can disagree.
    /// </summary>
    private Type _currentCursor;
    public Type CurrentCursor
    {
        get
        {
            return _currentCursor;
        }
    }

    public enum Type
    {
        Default,
        Hand,
        HandDrag,
        HandHold,
        Text,
        Exercise,
        Exercise3D,
    }

    void Awake ()
    {
        DontDestroyOnLoad(this.gameObject);

        _currentCursor = Type.Default;
    }

    /// <summary>
    /// Assign hover events to children
    /// </summary>
    /// <param name="parentTransform">Parent transform containing selectables.</param>
    public void AssignHoverEventsToChildren(Transform parentTransform)
    {
        // Passing true includes inactive children, so controls that are hidden now still get hover
        // events once shown.
        Selectable[] selectables = parentTransform.GetComponentsInChildren<Selectable>(true);
        foreach (Selectable selectable in selectables)
        {
            AssignHoverEvent(selectable);
        }
    }

    /// <summary>
    /// Assign hover events to selectables
    /// </summary>
    /// <param name="selectables">Selectables to assign hover events on.</param>
    public void AssignHoverEvent(params Selectable[] selectables)
    {
        for (int i = 0; i < selectables.Length; i++)
        {
            AssignHoverEvent(selectables[i]);
        }
    }

    public void AssignHoverEvent(Selectable selectable)
    {
        // prevent objects we don't want from gettign a hover event
        string unwanted = selectable.transform.gameObject.name;
        // Skips blocker and overlay objects by name substring, and skips objects that already have
        // HoverEvents, so repeated calls on one hierarchy add no duplicates.
        if (unwanted.Contains("Blocker") || unwanted.Contains("OverlayFade") || selectable.gameObject.GetComponent<HoverEvents>() != null)
            return;

        HoverEvents hoverEvents = (HoverEvents)selectable.gameObject.AddComponent(typeof(HoverEvents));

        //Test for Input Field. Select I beam cursor on hover
        if ((selectable.GetComponent<InputField>() != null || selectable.GetComponent<TMP_InputField>() != null) && cursorTextureText != null)
        {
            hoverEvents.cursorTextureHand = Type.Text;
        }
        else
        {
            hoverEvents.cursorTextureHand = Type.Hand;
        }

        hoverEvents.cursorMode = cursorMode;
    }

    public void SetCursorForScene(string scene)
    {
        switch (scene)
        {
            case "":
                // An empty name resolves from config: RenderingMode "Anaglyph" recurses with
                // "Exercise3D", anything else with "Exercise", and both have cases, so it recurses
                // once.
                SetCursorForScene(Singleton<DataManager>.Instance.ConfigData.RenderingMode == "Anaglyph" ? "Exercise3D" : "Exercise");
                break;
            case "Exercise":
                Cursor.SetCursor(cursorTextureExercise, hotSpotEx, cursorMode);
                break;
            case "Exercise3D":
                Cursor.SetCursor(cursorTextureExercise3D, hotSpotEx, cursorMode);
                break;
            default:
                // Any other name restores the system cursor and makes it visible; the exercise
                // cases leave visibility as it was.
                Cursor.SetCursor(null, hotSpotHand, cursorMode);
                Cursor.visible = true;
                break;
        }
    }

    public void SetCursor(Type cursor)
    {
        // Recorded before the switch, so CurrentCursor reflects the request even when that texture
        // field is null.
        _currentCursor = cursor;
        switch (cursor)
        {
            case Type.Hand:
                Cursor.SetCursor(cursorTextureHand, hotSpotHand, cursorMode);
                break;
            case Type.HandDrag:
                Cursor.SetCursor(cursorTextureHandDrag, hotSpotHandDrag, cursorMode);
                break;
            case Type.HandHold:
                Cursor.SetCursor(cursorTextureHandHold, hotSpotHandHold, cursorMode);
                break;
            case Type.Text:
                Cursor.SetCursor(cursorTextureText, hotSpotText, cursorMode);
                break;
            case Type.Exercise:
                Cursor.SetCursor(cursorTextureExercise, hotSpotEx, cursorMode);
                break;
            case Type.Exercise3D:
                Cursor.SetCursor(cursorTextureExercise3D, hotSpotEx, cursorMode);
                break;
            case Type.Default:
            default:
                Cursor.SetCursor(null, hotSpotHand, cursorMode);
                break;
        }
    }
}
