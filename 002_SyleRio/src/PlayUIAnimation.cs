/*
 * Plays clips on the Animation component forward or in reverse by name. Most public methods wrap
 * PlayAnim with a fixed clip name so UnityEvents can pass a single bool. All of them share one
 * rule: reversing from time 0 starts at the clip's end.
 */
using UnityEngine;

public class PlayUIAnimation : MonoBehaviour
{
    /// <summary>
    /// Fetched lazily on the first PlayAnim call.
    /// </summary>
    Animation AnimComponent;

    public void PlayAnimationForward(string animation)
    {
        PlayAnim(animation, true);
    }

    public void PlayAnimationReverse(string animation)
    {
        PlayAnim(animation, false);
    }

    public void PlayExtendMenu(bool forward)
    {
        PlayAnim("LeftMenuExtend", forward);
    }

    public void PlayNotification(bool forward)
    {
        PlayAnim("OpenNotification", forward);
    }

    public void PlayOpenHeaderSubmenu2Options(bool forward)
    {
        PlayAnim("OpenHeaderSubmenu2Options", forward);
    }

    public void PlayOpenHeaderSubmenu3Options(bool forward)
    {
        PlayAnim("OpenHeaderSubmenu3Options", forward);
    }

    public void PlayOpenHeaderSubmenu4Options(bool forward)
    {
        PlayAnim("OpenHeaderSubmenu4Options", forward);
    }

    public void PlayOpenHeaderSubmenuDynamicOptions(bool forward)
    {
        // Counts active children whose name contains "RenderItem"; three such children play
        // "OpenHeaderSubmenu3Options".
        int count = 0;
        foreach(Transform child in transform)
        {
            if (child.name.Contains("RenderItem") && child.gameObject.activeSelf)
            {
                ++count;
            }
        }
        PlayAnim("OpenHeaderSubmenu" + count + "Options", forward);
    }

    public void PlayOpenHeaderSubmenuCustomOptions(bool forward, int Count)
    {
        PlayAnim(string.Format("OpenHeaderSubmenu{0}Options",Count), forward);
    }

    public void PlayRotateArrow(bool forward)
    {
        PlayAnim("RotateArrow", forward);
    }

    public void PlayGiveFeedback(bool forward)
    {
        PlayAnim("GiveFeedbackBtn", forward);
    }

    public void PlayExportQuestionnaireSection(bool forward)
    {
        PlayAnim("ExportQuestionnaireSection", forward);
    }

    public void PlayGraphBaselineExtend(bool forward)
    {
        PlayAnim("GraphBaselineExtend", forward);
    }

    public void PlayEditSessionAdvancedParams(bool forward)
    {
        PlayAnim("EditSessionAdvancedParams", forward);
    }

    public void PlayEditSessionAdvancedParamsNonAdvanced(bool forward)
    {
        PlayAnim("EditSessionAdvancedParamsNonAdvanced", forward);
    }

    public void PlayEditSessionToggleAdvancedParams(bool forward)
    {
        PlayAnim("EditSessionToggleAdvancedParams", forward);
    }

    /// <summary>
    /// The clip named by anim must exist on the component, because the indexer returns its state
    /// for time and speed.
    /// </summary>
    public void PlayAnim(string anim, bool forward, float? skipToFrame = null)
    {
        if (AnimComponent == null)
        {
            AnimComponent = GetComponent<Animation>();
        }

        // A given value sets the clip time directly and overrides forward: 0 plays backward and
        // any other value plays forward.
        if (skipToFrame != null)
        {
            AnimComponent[anim].time = (float)skipToFrame;
            AnimComponent[anim].speed = skipToFrame == 0 ? -1 : 1;
        }
        else
        {
            AnimComponent[anim].speed = forward ? 1 : -1;
            // A reverse request at time 0 jumps to the end so there is something to play backward;
            // a clip already mid-way reverses from where it is.
            if (!forward && AnimComponent[anim].time == 0)
                AnimComponent[anim].time = AnimComponent[anim].length;
        }

        AnimComponent.Play(anim);
    }
}
