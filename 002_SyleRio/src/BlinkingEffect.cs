/*
 * Makes all child line renderers blink. BlinkCube waits an initial delay, picks a random number of
 * blinks and spreads the remaining trial time into gaps between them, then runs one blink after
 * each gap. Each blink can use an alternate colour, chosen by a condition that is checked when the
 * blink starts, and it reports that choice through a callback. The public coroutine overload can
 * also be started by itself for a single blink.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BlinkingEffect : MonoBehaviour
{
    /// <summary>
    /// The resting colour, set again at the end of every blink.
    /// </summary>
    public Color startColor    = new Color(0.75f, 0.75f, 0.75f, 0.1f);

    // Special "endColor" when blinking cube is an answer
    public Color endColor      = new Color(1f, 0.9f, 0f);
    public Color altEndColor   = new Color(1f, 0f, 1f);
    public float endLineWidth  = 0.09f;

    public float initialDelay      = 0.75f;
    public float finalDelay        = 0.75f;
    public float minDelayDuration  = 0.75f;
    public float blinkDuration     = 0.5f;
    public int   minNbOfBlinks     = 1;
    public int   maxNbOfBlinks     = 3;

    /// <summary>
    /// Collected once in Awake, so line renderers added to children later are not animated.
    /// </summary>
    private LineRenderer[] _lineRenderers;

    private Action<bool>   _onBlinkStart;

    // "AltColor condition has to be checked at the beginning of each blink, that's why it's a System.Function"
    private Func<bool>     _altColorCondition;

    /// <summary>
    /// Taken from the first renderer only and used as the resting width for all of them.
    /// </summary>
    private float          _initialLineWidth;

    private void Awake()
    {
        _lineRenderers = GetComponentsInChildren<LineRenderer>();

        if (_lineRenderers.Length > 0)
        {
            _initialLineWidth = _lineRenderers[0].widthMultiplier;
        }
    }

    public void BlinkCube(float trialDuration, Action<bool> onBlinkStart = null,
                            Func<bool> altColorCondition = null, string rate = "random")
    {
        // Each call replaces both callbacks, so sequences running at the same time all use the
        // latest ones.
        _onBlinkStart = onBlinkStart;
        _altColorCondition = altColorCondition;

        StartCoroutine(BlinkingCubeSequence(trialDuration, rate));
    }

    public void SetAltColorCondition(Func<bool> altColorCondition)
    {
        _altColorCondition = altColorCondition;
    }

    private IEnumerator BlinkingCubeSequence(float trialDuration, string rate)
    {
        yield return new WaitForSeconds(initialDelay);

        // Unity's integer Random.Range excludes the maximum, so the defaults 1 and 3 give one or
        // two blinks.
        var nbOfBlinks = UnityEngine.Random.Range(minNbOfBlinks, maxNbOfBlinks);
        var delays = new List<float>();
        // Example: a 6 s trial with the defaults and two blinks leaves 6 − 0.75 − 0.75 − 0.5 × 2 =
        // 3.5 s for the gaps.
        var randomDelaysBudget = trialDuration - initialDelay - finalDelay - blinkDuration * nbOfBlinks;

        if (String.IsNullOrWhiteSpace(rate) || rate.ToLower() == "random")
        {
            for (var i = 0; i < nbOfBlinks; i++)
            {
                // The upper bound keeps minDelayDuration free for each later gap. With a 3.5 s
                // budget and two blinks, the first gap falls in [0.75, 2.75]; if it is 2.0, the
                // second falls in [0.75, 1.5].
                var delay = UnityEngine.Random.Range(minDelayDuration, randomDelaysBudget - minDelayDuration * (nbOfBlinks - 1 - i));
                delays.Add(delay);
                randomDelaysBudget -= delay;
            }
        }
        else
        {
            for (var i = 0; i < nbOfBlinks; i++)
            {
                // Every gap is an equal share of the budget split into one more part than there
                // are blinks, e.g. 3.5 / 3 ≈ 1.17 s each for two blinks.
                delays.Add(randomDelaysBudget / (nbOfBlinks + 1));
            }
        }

        for (var i = 0; i < nbOfBlinks; i++)
        {
           yield return new WaitForSeconds(delays[i]);
           // Yielding the nested coroutine makes the next gap start only after this blink has
           // finished.
           yield return BlinkCube(true);
        }
    }

    /// <summary>
    /// The default -1 means blinkDuration. The first half moves toward the blink colour and width,
    /// and the second half moves back.
    /// </summary>
    public IEnumerator BlinkCube(bool isFade, float duration = -1f)
    {
        if (duration == -1)
            duration = blinkDuration;
        
        Color blinkColor = endColor;
        var isAlternate = false;

        if (_altColorCondition != null)
        {
            isAlternate = _altColorCondition();
            if (isAlternate)
            {
                blinkColor = altEndColor;
            }
        }

        _onBlinkStart?.Invoke(isAlternate);

        var timer = 0f;
        // When isFade is false these loops only wait, so the lines jump to the blink look for half
        // the duration and then jump back.
        while (timer <= duration / 2f)
        {
            timer += Time.deltaTime;

            if (isFade)
            {
                SetColor(Color.Lerp(startColor, blinkColor, timer / (duration / 2f)));
                SetWidth(Mathf.Lerp(_initialLineWidth, endLineWidth, timer / (duration / 2f)));
            }

            yield return null;
        }

        // Sets the exact end values, which the non-fading case depends on, whatever the frame
        // timing was.
        SetColor(blinkColor);
        SetWidth(endLineWidth);

        timer = 0f;
        while (timer <= duration / 2f)
        {
            timer += Time.deltaTime;

            if (isFade)
            {
                SetColor(Color.Lerp(blinkColor, startColor, (timer / (duration / 2f))));
                SetWidth(Mathf.Lerp(endLineWidth, _initialLineWidth, (timer / (duration / 2f))));
            }

            yield return null;
        }

        SetColor(startColor);
        SetWidth(_initialLineWidth);
    }

    private void SetColor(Color color)
    {
        foreach (var lineRend in _lineRenderers)
        {
            // Renderer.material gives each renderer its own material instance, so the shared
            // material asset keeps its colour.
            lineRend.material.color = color;
        }
    }

    private void SetWidth(float width)
    {
        foreach (var lineRend in _lineRenderers)
        {
            lineRend.widthMultiplier = width;
        }
    }
}
