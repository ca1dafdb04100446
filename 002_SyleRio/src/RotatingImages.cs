/*
 * Cycles through the child images, cross-fading from one to the next every SlideDuration seconds.
 */
using UnityEngine;
using UnityEngine.UI;

public class RotatingImages : MonoBehaviour
{
    public float SlideDuration = 5;

    private int currentSlide;

    // Start is called before the first frame update
    void Start()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            // Every child is activated and all but the first are faded to zero alpha at once, so
            // only the first shows at start.
            transform.GetChild(i).gameObject.SetActive(true);

            if(i > 0)
            {
                transform.GetChild(i).gameObject.GetComponent<Image>().CrossFadeAlpha(0, 0.0f, true);
            }
        }

        if(transform.childCount > 1)
        {
            // With one child or none nothing rotates.
            InvokeRepeating("NextSlide", SlideDuration, SlideDuration);
        }
    }

    private void NextSlide()
    {
        // Wraps after the last child, e.g. with 3 children slide 2 goes to 0.
        int nextSlide = (currentSlide + 1) % transform.childCount;

        // fade current image out
        transform.GetChild(currentSlide).GetComponent<Image>().CrossFadeAlpha(0, 2f, false);

        // fade next image in
        transform.GetChild(nextSlide).GetComponent<Image>().CrossFadeAlpha(1, 2f, false);

        currentSlide = nextSlide;
    }
}
