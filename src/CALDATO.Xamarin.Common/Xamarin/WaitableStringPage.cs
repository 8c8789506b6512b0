using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Common.Xamarin
{
    /// <summary>
    /// A page with a button per choice and a Cancel button: it takes itself off the navigation and
    /// answers the choice tapped, or null for Cancel.
    /// </summary>
    public class WaitableStringPage : ContentPage, IWaitForCompletion<string>
    {
        readonly TaskCompletionSource<string> _completion =
            new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public WaitableStringPage(string title, IEnumerable<string> choices)
        {
            Title = title;
            var layout = new StackLayout();
            foreach (var choice in choices)
                layout.Children.Add(ChoiceButton(choice, choice));
            layout.Children.Add(ChoiceButton("Cancel", null));
            Content = layout;
        }

        public Task<string> WaitForCompletionAsync() => _completion.Task;

        Button ChoiceButton(string text, string answer)
        {
            var button = new Button { Text = text };
            button.Clicked += async (sender, e) =>
            {
                await this.CloseAsync();
                _completion.TrySetResult(answer);
            };
            return button;
        }
    }
}
