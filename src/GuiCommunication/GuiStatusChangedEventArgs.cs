using System;

namespace IBardService.GuiCommunication
{
    public class GuiStatusChangedEventArgs : EventArgs
    {
        public GuiStatusChangedEventArgs(ChangeAction statusChangeAction, bool interactiveChanged, bool hasAnyRegistratedProviders, int noOfAffected)
        {
            StatusChangeAction = statusChangeAction;
            InteractiveChanged = interactiveChanged;
            HasAnyRegistratedProviders = hasAnyRegistratedProviders;
        }

        public ChangeAction StatusChangeAction { get; private set; }

        /// <summary>
        /// True when the change added or took away the interactive front end.
        /// </summary>
        public bool InteractiveChanged { get; private set; }

        /// <summary>
        /// Whether any front end beside the default provider is left after the change.
        /// </summary>
        public bool HasAnyRegistratedProviders { get; private set; }
    }
}
