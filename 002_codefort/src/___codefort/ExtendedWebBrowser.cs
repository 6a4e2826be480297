/*
 * Extends the Windows Forms WebBrowser by advising its own COM event sink on the ActiveX control
 * and turning the incoming callbacks into .NET events. CreateSink connects BrowserEventSink and
 * keeps the cookie, and DetachSink disconnects it before the base teardown, so the two run as a
 * pair. The sink holds its owning browser and forwards each callback to one of the protected On...
 * methods. Each of these builds an EventArgs and raises the event, and for new-window requests it
 * copies handler changes back into the COM ref arguments. ActiveDocument reads the current
 * document straight from the ActiveX instance through IBrowserControl.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ___codefort
{
    public sealed partial class ExtendedWebBrowser : System.Windows.Forms.WebBrowser
    {
        public object ActiveDocument
        {
            get
            {
                // The as-cast yields null both before the ActiveX instance exists and when it does
                // not expose this interface, so callers get null instead of an exception.
                IBrowserControl browserControl = ActiveXInstance as IBrowserControl;
                if (browserControl == null) return null;
                return browserControl.ActiveDocument;
            }
        }

        /// <summary>
        /// The base sink is created first; the event sink is then advised on the ActiveX
        /// control's connection point, and the cookie is kept for DetachSink.
        /// </summary>
        protected override void CreateSink()
        {
            base.CreateSink();
            // The sink is kept in a field, so the managed object stays reachable for as long as
            // the browser is, while COM calls into it.
            eventSink = new BrowserEventSink(this);
            connectionCookie = new System.Windows.Forms.AxHost.ConnectionPointCookie(ActiveXInstance, eventSink, typeof(IBrowserEvents));
        }

        protected override void DetachSink()
        {
            // The null check and reset make a second DetachSink, or one without a prior
            // CreateSink, skip the disconnect and go straight to the base teardown.
            if (connectionCookie != null)
            {
                connectionCookie.Disconnect();
                connectionCookie = null;
            }

            // Runs only after the custom sink is disconnected, so the base sink is detached last.
            base.DetachSink();
        }

        private const int WmParentNotify = 528;
        private const int WmDestroy = 2;
        /// <summary>
        /// Set by CreateSink and cleared by DetachSink; non-null means eventSink is currently
        /// advised.
        /// </summary>
        private System.Windows.Forms.AxHost.ConnectionPointCookie connectionCookie;
        private BrowserEventSink eventSink;

        public sealed partial class BrowserEventSink : StandardOleMarshalObject, IBrowserEvents
        {
            /// <summary>
            /// Each of the three callbacks below forwards through this reference; the sink keeps no
            /// other state.
            /// </summary>
            private ExtendedWebBrowser owner;

            public BrowserEventSink(ExtendedWebBrowser browser)	{
                owner = browser;
            }

            /// <summary>
            /// DispId 259 is the control's document-complete event, so it is raised as
            /// NavigationFinished.
            /// </summary>
            public void OnNewWindow(object pDisp, ref object URL)
            {
                owner.OnNavigationFinished(pDisp, URL);
            }

            public void OnCommandStateChange(long command, bool enable)
            {
                // Passes the command id and flag through unchanged to raise CommandStateChanged.
                owner.OnCommandStateChanged(command, ref enable);
            }

            /// <summary>
            /// The refs are handed on, so a handler's Cancel and PpDisp reach the control.
            /// </summary>
            public void OnNewWindowCancelable(ref object pDisp, ref bool cancel)
            {
                owner.OnNewWindowRequested(ref pDisp, ref cancel);
            }
        }

        /// <summary>
        /// COM dispatches these events through IDispatch by DispId, so each method receives
        /// whichever event carries the DispId on it, whatever the method is called. FHidden keeps
        /// the interface out of type-library browsers.
        /// </summary>
        [ComImport, TypeLibType(TypeLibTypeFlags.FHidden), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
        public interface IBrowserEvents
        {
            [DispId(259)]
            void OnNewWindow([MarshalAs(UnmanagedType.IDispatch), In] object pDisp, [In] ref object URL);
            [DispId(105)]
            void OnCommandStateChange([In] long command, [In] bool enable);
            /// <summary>
            /// Both arguments are In/Out refs, so values that OnNewWindowCancelable writes back are
            /// marshaled to the caller.
            /// </summary>
            [DispId(251)]
            void OnNewWindowCancelable([MarshalAs(UnmanagedType.IDispatch), In, Out] ref object pDisp, [In, Out] ref bool cancel);
        }

        /// <summary>
        /// Dual interface over the control's automation object. ActiveDocument casts
        /// ActiveXInstance to it, and in this file only the DispId 203 getter is read.
        /// </summary>
        [ComImport, TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual), Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E")]
        public interface IBrowserControl
        {
            [DispId(100)]
            void NavigateBack();
            [DispId(101)]
            void NavigateForward();
            [DispId(102)]
            void NavigateHome();
            [DispId(103)]
            void NavigateSearch();
            [DispId(104)]
            void NavigateTo([In] string Url, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);
            [DispId(-550)]
            void Refresh();
            [DispId(105)]
            void Refresh2([In] ref object level);
            [DispId(106)]
            void Stop();
            [DispId(200)]
            object Application { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(201)]
            object Parent { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(202)]
            object Container { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            /// <summary>
            /// Marshaled as IDispatch, so callers get a COM object that they must use late-bound or
            /// cast to a matching interface.
            /// </summary>
            [DispId(203)]
            object ActiveDocument { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(204)]
            bool TopLevel { get; }
            [DispId(205)]
            string ContainerName { get; }
            [DispId(206)]
            int Left { get; set; }
            [DispId(207)]
            int Top { get; set; }
            [DispId(208)]
            int Width { get; set; }
            [DispId(209)]
            int Height { get; set; }
            [DispId(210)]
            string LocationUrl { get; }
            [DispId(211)]
            string Title { get; }
            [DispId(212)]
            bool Busy { get; }
            [DispId(300)]
            void Close();
            [DispId(301)]
            void GetClientSize(out int pcx, out int pcy);
            [DispId(302)]
            void PutProperty([In] string property, [In] object vtValue);
            [DispId(303)]
            object GetProperty([In] string property);
            [DispId(0)]
            string Name { get; }
            [DispId(-515)]
            int StatusCode { get; }
            [DispId(400)]
            string FullName { get; }
            [DispId(401)]
            string Path { get; }
            [DispId(402)]
            bool Visible { get; set; }
            [DispId(403)]
            bool Fullscreen { get; set; }
            [DispId(404)]
            string StatusText { get; set; }
            [DispId(405)]
            int ZoomLevel { get; set; }
            [DispId(406)]
            bool MenuBarVisible { get; set; }
            [DispId(407)]
            bool StatusBarVisible { get; set; }
            [DispId(500)]
            void Navigate([In] ref object URL, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);
            [DispId(503)]
            void ShowBrowserBar([In] ref object pvaClsid, [In] ref object pvarShow, [In] ref object pvarSize);
            [DispId(-525)]
            WebBrowserReadyState ReadyState { get; }
            [DispId(550)]
            bool RegisterAsBrowser { get; set; }
            [DispId(551)]
            bool TheaterMode { get; set; }
            [DispId(552)]
            bool AddressBarVisible { get; set; }
            [DispId(553)]
            bool Silent { get; set; }
            [DispId(554)]
            bool RegisterAsDropTarget { get; set; }
            [DispId(555)]
            bool ToolBarVisible { get; set; }
            [DispId(556)]
            bool Offline { get; set; }
        }

        public event EventHandler<NewWindowEventArgs> NewWindowRequested;
        /// <summary>
        /// Handlers see the control's current ppDisp and cancel, and afterwards both are written
        /// back through the refs. Setting Cancel or PpDisp in a handler therefore changes what the
        /// control receives; with no handler the values return unchanged.
        /// </summary>
        protected void OnNewWindowRequested(ref object ppDisp, ref bool cancel)
        {
            NewWindowEventArgs args = new NewWindowEventArgs(ref ppDisp, ref cancel);
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call cannot cause a null invocation.
            System.EventHandler<NewWindowEventArgs> eventHandler = NewWindowRequested;
            if (null != eventHandler) eventHandler(this, args);
            cancel = args.Cancel;
            ppDisp = args.PpDisp;
        }
        public event EventHandler<NavigationFinishedEventArgs> NavigationFinished;
        /// <summary>
        /// Raises NavigationFinished with the dispatch object and URL that the sink forwarded.
        /// </summary>
        protected void OnNavigationFinished(object ppDisp, object url)
        {
            NavigationFinishedEventArgs args = new NavigationFinishedEventArgs(ppDisp, url);
            System.EventHandler<NavigationFinishedEventArgs> eventHandler = NavigationFinished;
            if (null != eventHandler) eventHandler(this, args);
            ppDisp = args.PpDisp;
        }
        public event EventHandler<CommandStateChangeEventArgs> CommandStateChanged;
        /// <summary>
        /// Builds the args from the forwarded command id and flag, then raises CommandStateChanged
        /// with the same local-copy pattern as the other raisers.
        /// </summary>
        protected void OnCommandStateChanged(long command, ref bool enable)
        {
            CommandStateChangeEventArgs args = new CommandStateChangeEventArgs(command, ref enable);
            System.EventHandler<CommandStateChangeEventArgs> eventHandler = CommandStateChanged;
            if (null != eventHandler) eventHandler(this, args);
        }


    }


}
