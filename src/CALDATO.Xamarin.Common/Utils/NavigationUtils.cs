/*
 * Routes a push or pop to the modal stack or the page stack by one flag, so callers handle both
 * alike.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Common.Utils
{
    public static class NavigationUtils
    {
        public static Task PushAsync(INavigation navigation, Page page, bool animated, bool modal) =>
            modal ? navigation.PushModalAsync(page, animated) : navigation.PushAsync(page, animated);

        public static Task<Page> PopAsync(INavigation navigation, bool animated, bool modal) =>
            modal ? navigation.PopModalAsync(animated) : navigation.PopAsync(animated);
    }
}
