using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// On a bar of the improvement graph: hover and press go to the ImprovementGraph above it, which
/// answers with the material the bar takes (hover, selected, or back to normal). ImprovementGraph
/// also calls the handlers directly, with no event data, when a user is hovered or clicked in the
/// legend.
/// </summary>
public class ChartBarPointerHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
{
    /// <summary>
    /// The bar's category in the chart, "Bar" + user index. When not set, the bar's place among
    /// the chart's bars is used, which holds while every user is shown.
    /// </summary>
    public string Category;

    [Header("Setup")]
    [SerializeField] private Graphic _graphic;

    private ImprovementGraph _graph;

    private void Awake()
    {
        if (_graphic == null)
        {
            _graphic = GetComponent<Graphic>();
        }
    }

    public void SetMaterial(Material material)
    {
        _graphic.material = material;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (GetGraph().OnBarHovered(GetCategory(), out Material material))
        {
            SetMaterial(material);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (GetGraph().OnBarUnhovered(out Material material))
        {
            SetMaterial(material);
        }
    }

    /// <summary>
    /// Pressing the selected bar unselects it; the graph has then already given it back its
    /// normal material.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        if (GetGraph().OnBarSelected(GetCategory(), this, out Material material))
        {
            SetMaterial(material);
        }
    }

    private ImprovementGraph GetGraph()
    {
        if (_graph == null)
        {
            _graph = GetComponentInParent<ImprovementGraph>();
        }
        return _graph;
    }

    private string GetCategory()
    {
        if (!string.IsNullOrEmpty(Category))
        {
            return Category;
        }

        ChartBarPointerHandler[] handlers = GetGraph().Bar.GetComponentsInChildren<ChartBarPointerHandler>();
        return "Bar" + System.Array.IndexOf(handlers, this);
    }
}
