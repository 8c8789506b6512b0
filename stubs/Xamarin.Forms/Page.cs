// Stands in for Xamarin.Forms Page and ContentPage.  The console is the screen:
// - a dialog (DisplayAlert, DisplayActionSheet, DisplayPromptAsync) prints its text and reads its
//   answer through ConsoleScreen.AskAsync; a choice is answered by number or text, an empty line
//   is the cancel button.
// - the page on top of the one navigation that holds Buttons is shown: its Title and Labels are
//   printed, a line is read for each Entry (an empty line leaves the Entry as it was), then the
//   Button to tap (by number or text) and its Clicked is raised.  It is shown again while it stays on
//   top and is not IsBusy (it waits while busy, stops when another page comes on top or the input ends).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Page : Element
    {
        /// <summary>How long a page waits before it is shown (the navigation settles) and between busy checks.</summary>
        const int SettleMilliseconds = 50;

        readonly object _showLock = new object();
        bool _showing;
        object _bindingContext;

        public string Title { get; set; }

        public bool IsBusy { get; set; }

        /// <summary>The app's one navigation (one screen): the same object for every page.</summary>
        public INavigation Navigation => AppNavigation.Current;

        public object BindingContext
        {
            get => _bindingContext;
            set
            {
                _bindingContext = value;
                OnBindingContextChanged();
            }
        }

        protected virtual void OnBindingContextChanged()
        {
        }

        /// <summary>Called when the page comes to the top of the screen.</summary>
        protected virtual void OnAppearing()
        {
        }

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform =>
            new PlatformElementConfiguration<T, Page>(this);

        public async Task DisplayAlert(string title, string message, string cancel)
        {
            await ConsoleScreen.AskAsync($"[{title}] {message}{Environment.NewLine}  (Enter: {cancel})");
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await ChooseAsync($"[{title}] {message}", new[] { accept, cancel }, cancel);
            return answer == 0;
        }

        public async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var choices = (buttons ?? Array.Empty<string>()).Append(destruction).Append(cancel).Where(b => b != null).ToArray();
            var answer = await ChooseAsync($"[{title}]", choices, cancel);
            return answer < 0 ? cancel : choices[answer];
        }

        public async Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
            string placeholder = null, int maxLength = -1, Keyboard keyboard = default(Keyboard), string initialValue = "")
        {
            var hint = string.IsNullOrEmpty(initialValue) ? placeholder : $"{placeholder} [{initialValue}]";
            var line = await ConsoleScreen.AskAsync(
                $"[{title}] {message}{Environment.NewLine}  {hint}  (a line to {accept}, an empty line to {cancel})");
            if (string.IsNullOrEmpty(line))
                return null;
            return maxLength >= 0 && line.Length > maxLength ? line.Substring(0, maxLength) : line;
        }

        /// <summary>Lists the choices and reads one by number or text; -1 for an empty line or the end of input.</summary>
        static async Task<int> ChooseAsync(string text, IReadOnlyList<string> choices, string cancel)
        {
            var lines = choices.Select((c, i) => $"  {i + 1}) {c}");
            var prompt = string.Join(Environment.NewLine, lines.Prepend(text));
            while (true)
            {
                var line = await ConsoleScreen.AskAsync(prompt + Environment.NewLine +
                    $"  (number or text, an empty line: {cancel ?? "dismiss"})");
                if (string.IsNullOrEmpty(line))
                    return -1;
                var chosen = Pick(choices, line);
                if (chosen >= 0)
                    return chosen;
            }
        }

        static int Pick(IReadOnlyList<string> choices, string line)
        {
            line = line.Trim();
            if (int.TryParse(line, out var number) && number >= 1 && number <= choices.Count)
                return number - 1;
            for (var i = 0; i < choices.Count; i++)
            {
                if (string.Equals(choices[i], line, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>The views the page holds.</summary>
        internal virtual IEnumerable<View> Views() => Array.Empty<View>();

        internal bool IsOnTop => AppNavigation.Current.Top == this;

        /// <summary>Prints the title and the texts of the page's views.</summary>
        internal void PrintScreen()
        {
            if (!string.IsNullOrEmpty(Title))
                Console.WriteLine($"=== {Title} ===");
            foreach (var text in Views().SelectMany(v => v.ScreenTexts()))
                Console.WriteLine(text);
        }

        /// <summary>Asks while the page is on top; the task is canceled when the page leaves the top.</summary>
        internal Task<string> AskOnScreenAsync(string text)
        {
            if (!AppNavigation.Current.TryGetScreenToken(this, out var token))
                return Task.FromCanceled<string>(new CancellationToken(true));
            return ConsoleScreen.AskAsync(text, token);
        }

        /// <summary>Called by the navigation when the page has come to the top of the screen.</summary>
        internal void OnTop()
        {
            OnAppearing();
            var views = Views().ToList();
            foreach (var view in views)
                view.OnPageOnTop();
            if (!views.OfType<Button>().Any())
                return;
            lock (_showLock)
            {
                if (_showing)
                    return;
                _showing = true;
            }
            _ = ShowWhileOnTopAsync();
        }

        async Task ShowWhileOnTopAsync()
        {
            while (true)
            {
                await Task.Delay(SettleMilliseconds);
                lock (_showLock)
                {
                    if (!IsOnTop)
                    {
                        _showing = false;
                        return;
                    }
                }
                if (IsBusy)
                    continue;
                try
                {
                    if (await ShowOnceAsync())
                        continue;
                }
                catch (OperationCanceledException)
                {
                    continue;
                }
                lock (_showLock)
                    _showing = false;
                return;
            }
        }

        /// <summary>Shows the page once and taps the button chosen; false when the input has ended.</summary>
        async Task<bool> ShowOnceAsync()
        {
            Console.WriteLine();
            PrintScreen();
            var views = Views().ToList();
            foreach (var entry in views.OfType<Entry>())
            {
                var line = await AskOnScreenAsync($"{entry.Placeholder} [{entry.Text}]:");
                if (line == null)
                    return false;
                if (line.Length > 0)
                    entry.Text = line;
            }
            var buttons = views.OfType<Button>().ToList();
            var texts = buttons.Select(b => b.Text).ToList();
            var prompt = string.Join(Environment.NewLine, texts.Select((t, i) => $"  {i + 1}) {t}")) +
                Environment.NewLine + "  (tap a button: number or text)";
            while (true)
            {
                var line = await AskOnScreenAsync(prompt);
                if (line == null)
                    return false;
                var chosen = Pick(texts, line);
                if (chosen >= 0)
                {
                    buttons[chosen].SendClicked();
                    return true;
                }
            }
        }
    }

    public class ContentPage : Page
    {
        View _content;

        public View Content
        {
            get => _content;
            set
            {
                _content = value;
                if (value != null)
                    value.Parent = this;
            }
        }

        internal override IEnumerable<View> Views() => _content?.Descendants() ?? Array.Empty<View>();
    }
}
