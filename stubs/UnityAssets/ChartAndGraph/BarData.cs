// Stands in for Graph and Chart's BarData (a bar chart's DataSource: categories, groups and their values).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChartAndGraph
{
    /// <summary>
    /// Keeps a bar chart's categories, groups and values in memory, keying each value by its
    /// category and group joined with a newline. Every get and set checks both names first and
    /// throws ArgumentException for an unknown one. SlideValue stores a ValueSlider, which Update
    /// advances into the stored value with each frame's time and drops once it is done. SetValue,
    /// or a slide time of zero or less, sets the value at once and cancels any running slide. The
    /// automatic axis bounds always include zero.
    /// </summary>
    [Serializable]
    public class BarData
    {
        [Serializable]
        private class CategoryEntry
        {
            public string Name;
            public ChartDynamicMaterial Material;
            public bool Enabled = true;
        }

        [SerializeField] private List<CategoryEntry> mCategories = new List<CategoryEntry>();
        [SerializeField] private List<string> mGroups = new List<string>();
        [SerializeField] private bool mAutomaticMaxValue = true;
        [SerializeField] private bool mAutomaticMinValue = true;
        [SerializeField] private double mMaxValue = 10;
        [SerializeField] private double mMinValue = 0;

        private readonly Dictionary<string, double> mValues = new Dictionary<string, double>();
        private readonly Dictionary<string, ValueSlider> mSliders = new Dictionary<string, ValueSlider>();

        public bool AutomaticMaxValue
        {
            get { return mAutomaticMaxValue; }
            set { mAutomaticMaxValue = value; }
        }

        public bool AutomaticMinValue
        {
            get { return mAutomaticMinValue; }
            set { mAutomaticMinValue = value; }
        }

        public double MaxValue
        {
            get { return mMaxValue; }
            set { mMaxValue = value; }
        }

        public double MinValue
        {
            get { return mMinValue; }
            set { mMinValue = value; }
        }

        public int TotalCategories
        {
            get { return mCategories.Count; }
        }

        public int TotalGroups
        {
            get { return mGroups.Count; }
        }

        // Nothing is drawn, so a batch has nothing to hold back.
        public void StartBatch()
        {
        }

        public void EndBatch()
        {
        }

        public string GetCategoryName(int index)
        {
            return mCategories[index].Name;
        }

        public string GetGroupName(int index)
        {
            return mGroups[index];
        }

        public bool HasCategory(string category)
        {
            return FindCategory(category) != null;
        }

        public void AddCategory(string category, ChartDynamicMaterial material)
        {
            if (HasCategory(category))
            {
                throw new ArgumentException("A category named " + category + " already exists");
            }
            CategoryEntry entry = new CategoryEntry();
            entry.Name = category;
            entry.Material = material;
            mCategories.Add(entry);
        }

        // Groups come from the chart's settings in the scene.
        public void AddGroup(string group)
        {
            if (mGroups.Contains(group))
            {
                throw new ArgumentException("A group named " + group + " already exists");
            }
            mGroups.Add(group);
        }

        public void RemoveCategory(string category)
        {
            CategoryEntry entry = GetCategory(category);
            mCategories.Remove(entry);
            foreach (string group in mGroups)
            {
                mValues.Remove(Key(category, group));
                mSliders.Remove(Key(category, group));
            }
        }

        public void SetEnabled(string category, bool enabled)
        {
            GetCategory(category).Enabled = enabled;
        }

        public double GetValue(string category, string group)
        {
            double value;
            mValues.TryGetValue(CheckedKey(category, group), out value);
            return value;
        }

        public void SetValue(string category, string group, double value)
        {
            string key = CheckedKey(category, group);
            mSliders.Remove(key);
            mValues[key] = value;
        }

        public void SlideValue(string category, string group, double value, float slideTime)
        {
            SlideValue(category, group, value, slideTime, null);
        }

        public void SlideValue(string category, string group, double value, float slideTime, AnimationCurve curve)
        {
            string key = CheckedKey(category, group);
            if (slideTime <= 0)
            {
                mSliders.Remove(key);
                mValues[key] = value;
                return;
            }
            mSliders[key] = new ValueSlider(GetValue(category, group), value, slideTime, curve);
        }

        // The top of the value axis: the largest value (zero at least, bars grow from zero) or the fixed MaxValue.
        public double GetMaxValue()
        {
            if (!mAutomaticMaxValue)
            {
                return mMaxValue;
            }
            double max = 0;
            foreach (double value in mValues.Values)
            {
                max = Math.Max(max, value);
            }
            return max;
        }

        // The bottom of the value axis: the smallest value (zero at most) or the fixed MinValue.
        public double GetMinValue()
        {
            if (!mAutomaticMinValue)
            {
                return mMinValue;
            }
            double min = 0;
            foreach (double value in mValues.Values)
            {
                min = Math.Min(min, value);
            }
            return min;
        }

        internal void Update(float deltaTime)
        {
            if (mSliders.Count == 0)
            {
                return;
            }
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

        internal int GroupIndex(string group)
        {
            return mGroups.IndexOf(group);
        }

        internal List<string> EnabledCategories()
        {
            List<string> names = new List<string>();
            foreach (CategoryEntry entry in mCategories)
            {
                if (entry.Enabled)
                {
                    names.Add(entry.Name);
                }
            }
            return names;
        }

        private CategoryEntry FindCategory(string category)
        {
            foreach (CategoryEntry entry in mCategories)
            {
                if (entry.Name == category)
                {
                    return entry;
                }
            }
            return null;
        }

        private CategoryEntry GetCategory(string category)
        {
            CategoryEntry entry = FindCategory(category);
            if (entry == null)
            {
                throw new ArgumentException("Invalid category name " + category + ". Make sure the category is present in the chart");
            }
            return entry;
        }

        private string CheckedKey(string category, string group)
        {
            GetCategory(category);
            if (!mGroups.Contains(group))
            {
                throw new ArgumentException("Invalid group name " + group + ". Make sure the group is present in the chart");
            }
            return Key(category, group);
        }

        private static string Key(string category, string group)
        {
            return category + "\n" + group;
        }
    }
}
