using CALDATO.Xamarin.Common.Helpers;
using CALDATO.Xamarin.Common.Services;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace CALDATO.Xamarin.Common.Pages
{
    /// <summary>
    /// The native scanner page: a text above the camera view.  The service it scans for owns it.
    /// </summary>
    public class AVScannerPage : ContentPage
    {
        public AVScannerPage(MobileBarcodeScanningOptions options, CodeScannerService service)
        {
            Title = "Scan";
            TopText = new Label();
            ScannerView = new ZXingScannerView { Options = options ?? service.ScanningOptions };
            Content = new StackLayout { Children = { TopText, ScannerView } };
            service.ScannerPage = this;
        }

        public Label TopText { get; }

        public ZXingScannerView ScannerView { get; }
    }

    /// <summary>
    /// The ZXing scanner page with the overlay's texts.  The service it scans for owns it.
    /// </summary>
    public class NavScannerPage : ZXingScannerPage
    {
        public NavScannerPage(MobileBarcodeScanningOptions options, CodeScannerService service, string title, ScannerOverlay overlay)
            : base(options ?? service.ScanningOptions, overlay)
        {
            Title = title ?? "Scan";
            service.ScannerPage = this;
        }
    }
}
