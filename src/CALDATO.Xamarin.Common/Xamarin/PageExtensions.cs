using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Common.Xamarin
{
    public static class PageExtensions
    {
        public static Task<string> DisplayActionSheetOnMainThreadAsync(this Page page, string title, string cancel, string destruction,
            params string[] buttons) =>
            Device.InvokeOnMainThreadAsync(() => page.DisplayActionSheet(title, cancel, destruction, buttons));

        public static Task DisplayAlertOnMainThreadAsync(this Page page, string title, string message, string cancel) =>
            Device.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, cancel));

        /// <summary>Sets the page's binding context again, so that what is bound to it is read anew.</summary>
        public static void RefreshBinding(this Page page)
        {
            var context = page.BindingContext;
            page.BindingContext = null;
            page.BindingContext = context;
        }

        /// <summary>Takes the page off the navigation when it is on top of the modal or the page stack.</summary>
        internal static Task CloseAsync(this Page page)
        {
            var navigation = page.Navigation;
            if (navigation.ModalStack.LastOrDefault() == page)
                return navigation.PopModalAsync();
            if (navigation.NavigationStack.LastOrDefault() == page)
                return navigation.PopAsync();
            return Task.CompletedTask;
        }

        internal static bool IsInNavigation(this Page page) =>
            page.Navigation.ModalStack.Contains(page) || page.Navigation.NavigationStack.Contains(page);
    }
}
