// Stands in for Xamarin.Forms navigation: INavigation, and the app's one navigation (one screen)
// that every Page.Navigation gives.  The page on top (the last modal page, else the last page of
// the navigation stack) is the page on the screen; see Page for how it is shown.
//
// Application stands in for Xamarin.Forms.Application, reduced to showing the app's home page:
//     await Application.RunAsync(homePage);
// makes homePage the only page of the navigation and its root (it is never popped), shows whatever
// page is on top and returns when the console input has ended.  A button whose Clicked handler starts
// longer work marks its page busy (IBusy) or pushes the next page before its first await; otherwise
// the page is shown again meanwhile.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
    }

    public static class Application
    {
        /// <summary>Shows mainPage as the root of the navigation until the console input ends.</summary>
        public static Task RunAsync(Page mainPage)
        {
            AppNavigation.Current.SetRoot(mainPage);
            return ConsoleScreen.InputEnded;
        }
    }

    internal sealed class AppNavigation : INavigation
    {
        internal static readonly AppNavigation Current = new AppNavigation();

        readonly object _lock = new object();
        readonly List<Page> _stack = new List<Page>();
        readonly List<Page> _modal = new List<Page>();
        Page _root;
        Page _top;
        CancellationTokenSource _topChanged = new CancellationTokenSource();

        public IReadOnlyList<Page> NavigationStack
        {
            get
            {
                lock (_lock)
                    return _stack.ToArray();
            }
        }

        public IReadOnlyList<Page> ModalStack
        {
            get
            {
                lock (_lock)
                    return _modal.ToArray();
            }
        }

        internal Page Top
        {
            get
            {
                lock (_lock)
                    return _top;
            }
        }

        public Task PushAsync(Page page) => PushAsync(page, true);

        public Task PushAsync(Page page, bool animated)
        {
            Change(() => Push(_stack, page));
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync() => PopAsync(true);

        public Task<Page> PopAsync(bool animated) => Task.FromResult(Change(() => Pop(_stack)));

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        public Task PushModalAsync(Page page, bool animated)
        {
            Change(() => Push(_modal, page));
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated) => Task.FromResult(Change(() => Pop(_modal)));

        internal void SetRoot(Page page)
        {
            Change(() =>
            {
                _root = page;
                _modal.Clear();
                _stack.Clear();
                _stack.Add(page);
                return null;
            });
        }

        /// <summary>The token of the page on top, canceled when another page comes on top.</summary>
        internal bool TryGetScreenToken(Page page, out CancellationToken token)
        {
            lock (_lock)
            {
                token = _topChanged.Token;
                return _top == page;
            }
        }

        /// <summary>A page stands in the navigation once: pushing it again leaves it where it is.</summary>
        Page Push(List<Page> stack, Page page)
        {
            if (!_stack.Contains(page) && !_modal.Contains(page))
                stack.Add(page);
            return null;
        }

        Page Pop(List<Page> stack)
        {
            if (stack.Count == 0 || stack[stack.Count - 1] == _root)
                return null;
            var page = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            return page;
        }

        Page Change(System.Func<Page> change)
        {
            Page result;
            Page newTop = null;
            lock (_lock)
            {
                result = change();
                var top = _modal.Count > 0 ? _modal[_modal.Count - 1] : _stack.Count > 0 ? _stack[_stack.Count - 1] : null;
                if (top != _top)
                {
                    _topChanged.Cancel();
                    _topChanged = new CancellationTokenSource();
                    _top = newTop = top;
                }
            }
            newTop?.OnTop();
            return result;
        }
    }
}
