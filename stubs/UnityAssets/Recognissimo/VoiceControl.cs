// Stands in for Recognissimo's VoiceControl component. Speech is a device: Hear gives it a phrase as if spoken.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Recognissimo.Components
{
    public class VoiceControl : MonoBehaviour
    {
        [SerializeField] private List<VoiceControlCommand> commands = new List<VoiceControlCommand>();
        private bool mProcessing;

        public List<VoiceControlCommand> Commands
        {
            get { return commands; }
            set { commands = value; }
        }

        // Processing starts when the component is enabled and stops when it is disabled, as with the
        // asset's start on enable.
        protected virtual void OnEnable()
        {
            StartProcessing();
        }

        protected virtual void OnDisable()
        {
            StopProcessing();
        }

        public void StartProcessing()
        {
            mProcessing = true;
        }

        public void StopProcessing()
        {
            mProcessing = false;
        }

        // While processing, runs every command whose phrase is the one heard (case and surrounding spaces
        // aside); true when one ran.
        public bool Hear(string phrase)
        {
            if (!mProcessing || phrase == null)
            {
                return false;
            }
            bool heard = false;
            foreach (VoiceControlCommand command in new List<VoiceControlCommand>(commands))
            {
                // A phrase may list alternatives separated by '|'.
                if (command.phrase != null && command.phrase.Split('|').Any(p => string.Equals(p.Trim(), phrase.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    command.onSpoken.Invoke();
                    heard = true;
                }
            }
            return heard;
        }
    }
}
