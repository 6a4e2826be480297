/*
 * Holds the control's cancel flag and dispatch object for NewWindowRequested; handlers may change
 * Cancel and PpDisp, which the raiser copies back.
 */
namespace ___codefort
{
    public sealed partial class NewWindowEventArgs : System.ComponentModel.CancelEventArgs
    {
        private object ppDisp;

        public NewWindowEventArgs(ref object ppDisp, ref bool cancel) : base()
        {
            this.ppDisp = ppDisp;
            Cancel = cancel;
        }

        public object PpDisp
        {
            get { return ppDisp; }
            set { ppDisp = value; }
        }
    }
}
