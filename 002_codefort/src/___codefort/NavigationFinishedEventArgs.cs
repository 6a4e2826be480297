/*
 * Carries the dispatch object and URL passed to NavigationFinished handlers; PpDisp is writable,
 * so a handler can replace the stored object.
 */
namespace ___codefort
{
    using System;

    public sealed partial class NavigationFinishedEventArgs : EventArgs
    {
        private object ppDisp;
        private object url;

        public NavigationFinishedEventArgs(object ppDisp, object url) : base()
        {
            this.ppDisp = ppDisp;
            this.url = url;
        }

        public object PpDisp
        {
            get { return ppDisp; }
            set { ppDisp = value; }
        }
    }
}
