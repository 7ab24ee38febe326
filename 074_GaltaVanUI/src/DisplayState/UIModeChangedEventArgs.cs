using System;

namespace GaltaVan.UI
{
    public delegate void UIModeChangedEventHandler(object source, UIModeChangedEventArgs e);

    /// <summary>The mode of a <see cref="ModeTracker"/> changes (or is about to) from one mode to another.</summary>
    public class UIModeChangedEventArgs : EventArgs
    {
        private readonly IUIMode fromMode;
        private readonly IUIMode toMode;

        public UIModeChangedEventArgs(IUIMode fromMode, IUIMode toMode)
        {
            this.fromMode = fromMode;
            this.toMode = toMode;
        }

        public IUIMode FromMode
        {
            get { return fromMode; }
        }

        public IUIMode ToMode
        {
            get { return toMode; }
        }
    }
}
