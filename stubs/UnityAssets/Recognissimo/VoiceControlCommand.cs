// Stands in for Recognissimo's VoiceControlCommand (a phrase and what runs when it is spoken).
using System;
using UnityEngine.Events;

namespace Recognissimo.Components
{
    [Serializable]
    public class VoiceControlCommand
    {
        public string phrase;
        public UnityEvent onSpoken = new UnityEvent();

        public VoiceControlCommand(string phrase, UnityAction action)
        {
            this.phrase = phrase;
            onSpoken.AddListener(action);
        }
    }
}
