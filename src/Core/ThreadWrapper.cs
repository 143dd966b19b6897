/*
 * Starts one dedicated thread for a context and provides the wait loop shared by runner and
 * maintenance threads. The loop waits on the cancellation handle, plus a wake signal for runners,
 * and calls the callback on each wake or timeout until cancelled.
 */
namespace Norvodor.TaskManagerLibrary.Core;

public class ThreadWrapper
{
    private readonly Thread thread;
    private readonly ThreadContext threadContext;

    public ThreadWrapper(ThreadContext threadContext, ParameterizedThreadStart threadStart)
    {
        this.threadContext = threadContext;
        this.thread = new Thread(threadStart)
        {
            Name = threadContext.ThreadName
        };

        // The thread starts inside the constructor and receives the context as its start argument.
        thread.Start(threadContext);
    }

    /// <summary>
    /// Returns true only when an idle runner has had its signal set. It returns false for the
    /// maintenance thread, for busy runners and for runners already signalled but not yet awake,
    /// which makes callers try the next thread.
    /// </summary>
    public bool SignalTaskAvailable()
    {
        if (threadContext is not TaskRunnerThreadContext taskRunnerThreadContext)
        {
            return false;
        }

        if (taskRunnerThreadContext.IsProcessingTask || taskRunnerThreadContext.ProcessMessageSignal.WaitOne(0))
        {
            return false;
        }
        
        return taskRunnerThreadContext.ProcessMessageSignal.Set();
    }
    
    public static void ThreadMainLoop(ThreadContext threadContext, TimeSpan waithandleTimeout, Action processHandle)
    {
        var waitHandles = new List<WaitHandle>
        {
            threadContext.CancellationToken.WaitHandle
        };

        var taskRunnerThreadContext = threadContext as TaskRunnerThreadContext;

        if (taskRunnerThreadContext != null)
        {
            waitHandles.Add(taskRunnerThreadContext.ProcessMessageSignal);
        }

        var waitHandlesArray = waitHandles.ToArray();
        
        while (!threadContext.CancellationToken.IsCancellationRequested)
        {
            // Index 0 is cancellation and index 1 the runner signal; on a timeout the callback
            // still runs, so jobs in the pool are picked up anyway.
            var signaledIndex = WaitHandle.WaitAny(waitHandlesArray, waithandleTimeout);

            if (signaledIndex == 0)
            {
                break;
            }

            if (signaledIndex != WaitHandle.WaitTimeout)
            {
                // The signal is manual-reset, so it must be cleared here or every later wait would
                // return at once.
                taskRunnerThreadContext?.ProcessMessageSignal.Reset();
            }

            threadContext.IsProcessingTask = true;

            processHandle.Invoke();

            threadContext.IsProcessingTask = false;
        }
        
        threadContext.ThreadStoppedSignal.Set();
    }

    public WaitHandle ThreadStoppedSignal => threadContext.ThreadStoppedSignal;
}
