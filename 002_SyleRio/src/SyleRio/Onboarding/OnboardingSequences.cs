/*
 * Serializable data for onboarding tours: a response wrapper holding sequences, each with an
 * ordered array of steps. OnboardingManager shows the steps in array order.
 */
using System;

namespace SyleRio.Onboarding
{
    [Serializable]
    public class OnboardingData
    {
        public OnboardingSequences Data;
        public string Result;
        public string Message;
    }

    [Serializable]
    public class OnboardingSequences
    {
        public Sequence[] Sequences;
    }

    [Serializable]
    public class Sequence
    {
        public string Instance;
        public string Type;
        public bool IsDisableStepNavigation;
        public SequenceStep[] Steps;
    }

    [Serializable]
    public class SequenceStep
    {
        /// <summary>
        /// Matched ignoring case against "popup", "new feature", "highlight" and "action". Any
        /// other value makes the step be skipped.
        /// </summary>
        public string Type;
        public string Size;
        public string HighlightId;
        public MultiLanguageText Title;
        public MultiLanguageText Description;
        public string TextAlign;
        public string MediaType;
        public string MediaRenderMethod;
        public string MediaURL;
        public string BackgroundURL;
        public MultiLanguageText[] RadioOptions;
        public MultiLanguageText PrimaryButton;
        public MultiLanguageText SecondaryButton;
        public string SecondaryButtonStyle;
        /// <summary>
        /// When set on a popup step, both the Previous and Next buttons are turned off.
        /// </summary>
        public bool IsDisableArrows;
    }
}
