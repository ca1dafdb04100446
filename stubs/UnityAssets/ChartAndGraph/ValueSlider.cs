// Stands in for Graph and Chart's value slides: a chart value moving to its target over time on the frame loop.
using UnityEngine;

namespace ChartAndGraph
{
    internal class ValueSlider
    {
        private readonly double mFrom;
        private readonly double mTo;
        private readonly float mDuration;
        private readonly AnimationCurve mCurve;
        private float mElapsed;

        public ValueSlider(double from, double to, float duration, AnimationCurve curve)
        {
            mFrom = from;
            mTo = to;
            mDuration = duration;
            mCurve = curve;
        }

        public bool Done
        {
            get { return mElapsed >= mDuration; }
        }

        // Advances by deltaTime and answers the value now; at the end it is exactly the target.
        public double Advance(float deltaTime)
        {
            mElapsed += deltaTime;
            if (mElapsed >= mDuration)
            {
                return mTo;
            }
            float t = mElapsed / mDuration;
            float eased = mCurve != null ? mCurve.Evaluate(t) : t;
            return mFrom + (mTo - mFrom) * eased;
        }
    }
}
