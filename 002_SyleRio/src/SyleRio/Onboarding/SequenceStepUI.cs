/*
 * Base for onboarding step views: a coroutine that renders a step in, and one that renders it out
 * before running a callback.
 */
using System;
using System.Collections;
using UnityEngine;

namespace SyleRio.Onboarding
{

public abstract class SequenceStepUI : MonoBehaviour
{
    protected abstract IEnumerator RenderStart(bool isPlayAnimation);
    protected abstract IEnumerator RenderEnd(Action callback);
}

}
