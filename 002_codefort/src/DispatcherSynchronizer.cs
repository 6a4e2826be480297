using System;
using System.Windows.Threading;

/// <summary>
/// Adapts a WPF Dispatcher to ISynchronizeInvoke, so components that take one raise their callbacks
/// on the dispatcher's thread.
/// </summary>
public sealed class DispatcherSynchronizer : System.ComponentModel.ISynchronizeInvoke
{
    Dispatcher dispatcher;

    public DispatcherSynchronizer(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
    }

    /// <summary>
    /// Gets a value indicating whether the caller must call a method.
    /// </summary>
    /// <value>
    /// true always because objects using this object may not live
    /// on UI application thread and may require Invoke.
    /// </value>
    public bool InvokeRequired
    {
        get { return true; }
    }

    public IAsyncResult BeginInvoke(Delegate method, object[] args)
    {
        return new DispatcherAsyncResult(dispatcher.BeginInvoke(method, args));
    }

    /// <summary>
    /// Blocks until the dispatcher operation finishes and returns its result. Returns null for
    /// results not produced by this class's BeginInvoke.
    /// </summary>
    public object EndInvoke(IAsyncResult result)
    {
        DispatcherAsyncResult asyncResult = result as DispatcherAsyncResult;
        if (asyncResult != null)
        {
            var op = asyncResult.AsyncState as DispatcherOperation;
            if (op != null)
            {
                op.Wait();
                return op.Result;
            }
        }
        return null;
    }

    public object Invoke(Delegate method, object[] args)
    {
        // Synchronous: the caller blocks until the dispatcher thread has run the delegate.
        return dispatcher.Invoke(method, args);
    }
}
