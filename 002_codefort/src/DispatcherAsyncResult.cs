using System;
using System.Windows.Threading;

/// <summary>
/// Provides information about the status of an asynchronous, 
/// ISynchronizeInvoke operation.
/// </summary>
public sealed class DispatcherAsyncResult : IAsyncResult
{
    /// <summary>
    /// Wraps a DispatcherOperation so it can be returned through ISynchronizeInvoke.BeginInvoke.
    /// </summary>
    DispatcherOperation op;

    public DispatcherAsyncResult(DispatcherOperation dispatcherOperation)
    {
        op = dispatcherOperation;
    }

    /// <summary>
    /// Gets a user-defined object that contains information
    /// about the asynchronous operation.
    /// </summary>
    /// <value>
    /// A user-defined object that contains information
    /// about an asynchronous operation.
    /// </value>
    public object AsyncState
    {
        get { return op; }
    }

    /// <summary>
    /// Gets the System.Threading.ManualResetEvent that is set
    /// when an asynchronous operation completes.
    /// </summary>
    /// <value>
    /// A System.Threading.ManualResetEvent that signals completion.
    /// </value>
    /// <remarks>
    /// Currently not implemented and always returns null.
    /// </remarks>
    public System.Threading.WaitHandle AsyncWaitHandle
    {
        get { return null; }
    }

    /// <summary>
    /// Gets a value indicating whether an asynchronous operation 
    /// completed synchronously.
    /// </summary>
    /// <value>
    /// Currently not supported and always returns Boolean.False.
    /// </value>
    public bool CompletedSynchronously
    {
        get { return false; }
    }

    /// <summary>
    /// Gets a value indicating whether an asynchronous operation has completed.
    /// </summary>
    /// <value>
    /// True if the operation is complete, False if the operation is still running.
    /// </value>
    public bool IsCompleted
    {
        // Completion comes only from the operation status. An aborted operation never reports
        // completed, so polling this alone can wait forever.
        get { return op.Status == DispatcherOperationStatus.Completed; }
    }
}
