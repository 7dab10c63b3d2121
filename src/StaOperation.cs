/*
 * Runs a function on a new background thread set to single-threaded apartment mode, and hands its
 * return value or exception back through a task.
 */
namespace Galdeto.IntelliSense.Host;

internal static class StaOperation
{
    internal static Task<T> Run<T>(Func<T> operation, string name)
    {
        // Continuations run asynchronously, so code awaiting the task does not resume inline on
        // the STA thread while TrySetResult is running.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(operation());
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = name,
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
