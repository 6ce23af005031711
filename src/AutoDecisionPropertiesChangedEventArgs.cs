/*
 * Serializable event data carrying one AutoDecisionProperties value, set in the constructor and
 * read-only afterwards.
 */
using System;
using ServiceClientCommon;

namespace IBardService
{
    [Serializable]
    class AutoDecisionPropertiesChangedEventArgs : EventArgs
    {
        public AutoDecisionPropertiesChangedEventArgs(AutoDecisionProperties properties)
        {
            AutoDecisionProperties = properties;
        }

        public AutoDecisionProperties AutoDecisionProperties { get; private set; }
    }
}
