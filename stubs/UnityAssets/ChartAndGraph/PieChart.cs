// Stands in for Graph and Chart's PieChart and its PieData (one value per category, slides on the frame loop).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChartAndGraph
{
    [Serializable]
    public class PieData
    {
        // A category is kept from the first value given for it.
        private readonly Dictionary<string, double> mValues = new Dictionary<string, double>();
        private readonly Dictionary<string, ValueSlider> mSliders = new Dictionary<string, ValueSlider>();

        public void SetValue(string category, double value)
        {
            mSliders.Remove(category);
            mValues[category] = value;
        }

        public void SlideValue(string category, double value, float slideTime)
        {
            if (slideTime <= 0)
            {
                SetValue(category, value);
                return;
            }
            double from;
            mValues.TryGetValue(category, out from);
            mValues[category] = from;
            mSliders[category] = new ValueSlider(from, value, slideTime, null);
        }

        internal void Update(float deltaTime)
        {
            List<string> done = new List<string>();
            foreach (KeyValuePair<string, ValueSlider> slider in mSliders)
            {
                mValues[slider.Key] = slider.Value.Advance(deltaTime);
                if (slider.Value.Done)
                {
                    done.Add(slider.Key);
                }
            }
            foreach (string key in done)
            {
                mSliders.Remove(key);
            }
        }
    }

    public class PieChart : MonoBehaviour
    {
        [SerializeField] private PieData Data = new PieData();

        public PieData DataSource
        {
            get { return Data; }
        }

        protected virtual void Update()
        {
            Data.Update(Time.deltaTime);
        }
    }
}
