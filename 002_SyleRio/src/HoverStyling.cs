/*
 * Applies colour-tint or sprite-swap styling to a list of UI graphics when the pointer enters,
 * exits, presses or releases, in both edit and play mode. Every event goes into TransitionChange,
 * which maps a State to a colour from the graphic's ColorBlock or to one of its four sprites, and
 * records that state per graphic in CurrentState. OnEnable resets each CurrentState to Unset and
 * caches the Image for sprite swapping before it applies the first state, so in play mode the
 * cache exists before any sprite-swap transition. While disabled, only the Disabled state gets
 * through. A forced hover state blocks enter, exit and up events until it is released.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[ExecuteAlways]
public class HoverStyling : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private bool isDisabled = false;
    /// <summary>
    /// Setting the property applies Disabled or Released at once with a normal fade; turning it off
    /// goes to Released even if the pointer is over the graphic.
    /// </summary>
    public bool IsDisabled
    {
        get => isDisabled;
        set
        {
            isDisabled = value;
            
            // this settings doesn't get called when the target is disabled
            TransitionChange(value ? State.Disabled : State.Released, false, false);
        }
    }

    public enum State
    {
        Unset = 0,
        HoverIn,
        HoverOut,
        Pressed,
        Released,
        Disabled,
    }

    /// <summary>
    /// Each entry is styled on its own; TransitionChange skips null entries and entries without a
    /// Graphic.
    /// </summary>
    public GraphicStyling[] GraphicsToTransition;
    
    /// <summary>
    /// Tracks whether the pointer is over the object, so a pointer up can return to HoverIn rather
    /// than Released.
    /// </summary>
    private bool isHovering;
    /// <summary>
    /// Set by SetForceHoverState; while true, enter, exit and up events leave the state alone and
    /// OnEnable skips its initial Released.
    /// </summary>
    private bool forceHover = false;
    
    private void OnEnable()
    {
        foreach (var gs in GraphicsToTransition)
        {
            // Unset never equals a real state, so the transition applied below is not skipped as a
            // repeat.
            gs.CurrentState = State.Unset;
            if (gs.transition == Selectable.Transition.SpriteSwap)
            {
                gs.Image = (Image) gs.Graphic;
            }
        }

        if (IsDisabled)
        {
            // Passing onEnable as true makes a colour tint snap with zero fade instead of
            // animating.
            TransitionChange(State.Disabled, true);
        }
        else if (!forceHover)
        {
            TransitionChange(State.Released, true);
        }
    }

    /// <summary>
    /// Reapplies each graphic's own stored state, for example after its colours or sprites were
    /// changed; the Unset argument is ignored because forceReapply takes CurrentState instead.
    /// </summary>
    public void ForceRetransition()
    {
        TransitionChange(State.Unset, false, true);
    }
    
    /// <summary>
    /// forceReapply skips both the repeat filter and the disabled filter.
    /// </summary>
    private void TransitionChange(State state, bool onEnable = false, bool forceReapply = false)
    {
        foreach (var gs in GraphicsToTransition)
        {
            if(gs == null || gs.Graphic == null) {continue;}
            
            if (!forceReapply)
            {
                // ignore repetitive state changes
                if (state == gs.CurrentState && Application.isPlaying) { continue; }

                // only allow disabled state transitions
                if (IsDisabled && state != State.Disabled){ continue; }
            }
            else
            {
                // In reapply mode each graphic uses its own last state and overwrites the
                // parameter for that pass.
                state = gs.CurrentState;
            }
            
            gs.CurrentState = state;

            if (gs.transition == Selectable.Transition.ColorTint)
            {
                // Unset leaves white as the target colour.
                var color = Color.white;
                switch (state)
                {
                    case State.HoverIn:
                        color = gs.colors.highlightedColor;
                        break;
                    case State.HoverOut:
                        color = gs.colors.normalColor;
                        break;
                    case State.Pressed:
                        color = gs.colors.pressedColor;
                        break;
                    case State.Released:
                        color = gs.colors.normalColor;
                        break;
                    case State.Disabled:
                        color = gs.colors.disabledColor;
                        break;
                    case State.Unset:
                    default:
                        break;
                }
                
                // Outside play mode, or on enable, the fade is instant; otherwise it uses the
                // ColorBlock's fadeDuration, which is 0.1 s in the default block.
                float duration = !Application.isPlaying || onEnable ? 0f : gs.colors.fadeDuration;
                // ignoreTimeScale is true, so fades still run when Time.timeScale is 0; useAlpha
                // true includes the alpha channel.
                gs.Graphic.CrossFadeColor(color, duration, true, true);
            }
            else if (gs.transition == Selectable.Transition.SpriteSwap)
            {
                // assigns in the editor (because then it may have changed when checking the graphic state)
                if (!Application.isPlaying)
                {
                    gs.Image = (Image) gs.Graphic;
                }

                // Unset leaves the current sprite unchanged.
                switch (state)
                {
                    case State.HoverIn:
                        gs.Image.sprite = gs.HighlightedSprite;
                        break;
                    case State.HoverOut:
                        gs.Image.sprite = gs.NormalSprite;
                        break;
                    case State.Pressed:
                        gs.Image.sprite = gs.PressedSprite;
                        break;
                    case State.Released:
                        gs.Image.sprite = gs.NormalSprite;
                        break;
                    case State.Disabled:
                        gs.Image.sprite = gs.DisabledSprite;
                        break;
                    case State.Unset:
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Passing false releases the override and applies Released; the override goes through
    /// TransitionChange, so it is still dropped while the object is disabled.
    /// </summary>
    public void SetForceHoverState(bool force, State overrideState = State.HoverIn)
    {
        forceHover = force;
        TransitionChange(force ? overrideState : State.Released);
    }

    /// <summary>
    /// Pressed is applied even while hover is forced.
    /// </summary>
    public virtual void OnPointerDown(PointerEventData eventData)
    {
        TransitionChange(State.Pressed);
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
        if (!forceHover)
        {
            // Returns to HoverIn when the pointer is still over the object, otherwise to the
            // normal look.
            TransitionChange(isHovering ? State.HoverIn : State.Released);
        }
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (!forceHover)
        {
            isHovering = true;
            TransitionChange(State.HoverIn);
        }
    }
    
    public virtual void OnPointerExit(PointerEventData eventData)
    {
        if (!forceHover)
        {
            isHovering = false;
            TransitionChange(State.HoverOut);
        }
    }

    [Serializable]
    public class GraphicStyling
    {
        public Graphic Graphic;
        
        public Selectable.Transition transition = Selectable.Transition.ColorTint;
        
        [Header("Sprite Swap")]
        public Sprite NormalSprite;
        public Sprite HighlightedSprite;
        public Sprite PressedSprite;
        public Sprite DisabledSprite;
        [HideInInspector]
        public Image Image;

        [Header("Color Tint")]
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        [HideInInspector]
        public State CurrentState;
    }
}
