/*
 * Rebuilds a breadcrumb row of title texts and dividers from a string array. Existing children are
 * reused by position, missing ones are cloned from the templates, and everything else is hidden.
 * The last title is drawn in CurrentBreadcrumbColor and the others in the template's text color.
 */
using TMPro;
using UnityEngine;

public class Breadcrumb : MonoBehaviour
{
    public GameObject TemplateTitle, TemplateDivider;

    [TextArea]
    public string[] Titles;

    public Color CurrentBreadcrumbColor;

    /// <summary>
    /// Runs in the editor when inspector values change, so edits to Titles show without entering
    /// play mode.
    /// </summary>
    private void OnValidate()
    {
        RedrawInternal();
    }

    public void RedrawTitles(string[] titles)
    {
        Titles = titles;
        RedrawInternal();
    }

    void RedrawInternal()
    {
        // Nothing can be drawn without both templates.
        if (TemplateTitle == null || TemplateDivider == null) return;

        var tmpText = TemplateTitle.GetComponent<TextMeshProUGUI>();

        // Hiding every child first keeps entries from a longer earlier title list invisible.
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(false);
        }

        for (int i = 0; i < Titles.Length; i++)
        {
            Transform txtTransform;
            // Titles sit at even child indices from 2, with each divider right after its title;
            // three titles use 2, 4 and 6, and dividers use 3 and 5.
            int idx = (i * 2) + 2;
            if (transform.childCount >= idx + 1)
            {
                txtTransform = transform.GetChild(idx);
            }
            else
            {
                txtTransform = Instantiate(TemplateTitle.transform, transform);
            }
            TextMeshProUGUI txt = txtTransform.GetComponent<TextMeshProUGUI>();
            txt.text = Titles[i];
            txtTransform.gameObject.SetActive(true);

            txt.color = i == Titles.Length-1 ? CurrentBreadcrumbColor : tmpText.color;

            // No divider follows the last title.
            if (i != Titles.Length - 1)
            {
                Transform dividerTransform;
                if (transform.childCount >= idx + 2)
                {
                    dividerTransform = transform.GetChild(idx + 1);
                }
                else
                {
                    dividerTransform = Instantiate(TemplateDivider.transform, transform);
                }
                dividerTransform.gameObject.SetActive(true);
            }
        }
    }
}
