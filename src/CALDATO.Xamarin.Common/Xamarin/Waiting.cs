using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Common.Xamarin
{
    /// <summary>
    /// Marks a page busy while work runs: every push is matched by a pop, whatever the name.
    /// A deferred push is one made without waiting.
    /// </summary>
    public interface IBusy
    {
        void PushDeferred(string name, bool @internal = false);
        Task PushAsync(string name, bool @internal = false);
        Task PopAsync(string name);
        Task PopDeferredAsync(string name);
    }

    public interface IWaitIndicator
    {
        IBusy WaitIndicator { get; }
    }

    public interface IWaitForCompletion<T>
    {
        Task<T> WaitForCompletionAsync();
    }

    public interface ISetCallBackWithWaitForCompletion<T, R> : IWaitForCompletion<Page>
    {
        void SetProcessModalDataCallback(Func<Page, T, Task<R>> callback);
    }

    /// <summary>
    /// The busy state of a page: IsBusy while more pushes than pops have been made.
    /// </summary>
    public class PageBusyIndicator : IBusy
    {
        readonly Page _page;
        int _count;

        public PageBusyIndicator(Page page)
        {
            _page = page;
        }

        internal int Count
        {
            get
            {
                lock (this)
                    return _count;
            }
        }

        public void PushDeferred(string name, bool @internal = false) => Change(count => count + 1);

        public Task PushAsync(string name, bool @internal = false)
        {
            PushDeferred(name, @internal);
            return Task.CompletedTask;
        }

        public Task PopAsync(string name) => PopDeferredAsync(name);

        public Task PopDeferredAsync(string name)
        {
            Change(count => count - 1);
            return Task.CompletedTask;
        }

        /// <summary>Goes back to a count seen before (pushes left unpopped by failed work are dropped).</summary>
        internal void PopTo(int count) => Change(_ => count);

        void Change(Func<int, int> change)
        {
            lock (this)
            {
                _count = Math.Max(0, change(_count));
                _page.IsBusy = _count > 0;
            }
        }
    }
}
