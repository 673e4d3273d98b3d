using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI;

namespace VellevanX.Core.Utility
{
    /// <summary>
    /// A page's asynchronous task from a Task-returning method. Mono's System.Web lacks the PageAsyncTask(Func&lt;Task&gt;)
    /// constructor of .NET 4.5, so the task goes through the begin/end handlers that it has.
    /// </summary>
    public static class AsyncPageTask
    {
        public static PageAsyncTask Create(Func<Task> handler)
        {
            return new PageAsyncTask(
                (sender, e, callback, state) =>
                {
                    Task task = handler();
                    task.ContinueWith(t => callback?.Invoke(t), TaskContinuationOptions.ExecuteSynchronously);
                    return task;
                },
                result =>
                {
                    Task task = (Task)result;
                    if (task.IsFaulted && !(task.Exception.InnerException is ThreadAbortException))
                    {
                        task.GetAwaiter().GetResult();
                    }
                },
                null, null);
        }
    }
}
