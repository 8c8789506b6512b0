// Stands in for Xamarin.Forms Device: the platform is the machine's OS, and a console app has no
// UI thread, so work for the main thread runs right away on the calling thread.
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Xamarin.Forms
{
    public static class Device
    {
        public static string RuntimePlatform => DeviceInfo.Platform.ToString();

        public static Task InvokeOnMainThreadAsync(Action action) => MainThread.InvokeOnMainThreadAsync(action);

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => MainThread.InvokeOnMainThreadAsync(funcTask);

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => MainThread.InvokeOnMainThreadAsync(funcTask);

        public static void BeginInvokeOnMainThread(Action action) => action();
    }
}
