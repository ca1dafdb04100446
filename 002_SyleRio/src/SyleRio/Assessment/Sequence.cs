/*
 * Serializable data holder pairing a time value with a capsule image, a label and an arrow image.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace SyleRio.Assessment
{
    [Serializable]
    public class Sequence
    {
        public double Time;
        public Image Capsule;
        public TMP_Text Label;
        public Image Arrow;
    }
}
