using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Helpers;
using CALDATO.Xamarin.Common.Pages;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace CALDATO.Xamarin.Common.Services
{
    /// <summary>
    /// Scans a code with the scanner that ScannerImpl names and hands each result to
    /// HandleScanResultAsync, which ends by closing the scanner (or a Report... call does it).
    /// </summary>
    public class CodeScannerService
    {
        protected readonly ILogging _logging = DependencyService.Get<ILogging>();
        protected bool _throttleScan;
        readonly ScannerOverlay _overlay;

        public CodeScannerService(ScannerImpl scannerImpl, List<BarcodeFormat> formats, Page page, bool modal, ScannerOverlay overlay = null)
        {
            ScannerImpl = scannerImpl;
            ScanningOptions = new MobileBarcodeScanningOptions { PossibleFormats = formats };
            Page = page;
            Modal = modal;
            _overlay = overlay ?? new ScannerOverlay
            {
                TopText = "Hold this phone up to the QR Code",
                BottomText = "Scanning will happen automatically"
            };
        }

        public ScannerImpl ScannerImpl { get; }

        /// <summary>The page the scanner is pushed from.</summary>
        public Page Page { get; }

        /// <summary>Whether the scanner page is pushed modal.</summary>
        public bool Modal { get; }

        /// <summary>Set when the user chose to try again after a scan error.</summary>
        public bool RestartScan { get; set; }

        protected Func<Result, Task> HandleScanResultAsync { get; set; }

        internal MobileBarcodeScanningOptions ScanningOptions { get; }

        /// <summary>The scanner page now open (set by the scanner pages).</summary>
        internal Page ScannerPage { get; set; }

        /// <summary>Opens the scanner; returns once it is pushed.</summary>
        public Task ScanAsync()
        {
            switch (ScannerImpl)
            {
                case ScannerImpl.iOSFenmetroNative:
                    return ScanAVCaptureAsync();
                case ScannerImpl.ZebraCrossing:
                    return ScanZXingAsync();
                default:
                    return ScanMobileBarcodeScannerAsync();
            }
        }

        protected virtual async Task ScanAVCaptureAsync()
        {
            _throttleScan = false;
            RestartScan = false;
            var scanPage = new AVScannerPage(null, this);
            scanPage.TopText.Text = _overlay.TopText;
            scanPage.ScannerView.OnScanResult += result =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (_throttleScan)
                        return;
                    _throttleScan = true;
                    RestartScan = false;
                    await HandleScanResultAsync(result);
                    if (!RestartScan)
                        scanPage.ScannerView.IsScanning = false;
                    else
                        _throttleScan = false;
                });
            };
            scanPage.ScannerView.IsScanning = true;
            await NavigationUtils.PushAsync(Page.Navigation, scanPage, true, Modal);
        }

        protected virtual Task ScanZXingAsync() => PushZXingScannerAsync(new NavScannerPage(null, this, null, _overlay));

        protected virtual Task ScanMobileBarcodeScannerAsync() => PushZXingScannerAsync(new ZXingScannerPage(ScanningOptions, _overlay));

        async Task PushZXingScannerAsync(ZXingScannerPage scanPage)
        {
            RestartScan = false;
            ScannerPage = scanPage;
            scanPage.OnScanResult += result =>
            {
                scanPage.IsScanning = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    scanPage.PauseAnalysis();
                    RestartScan = false;
                    await HandleScanResultAsync(result);
                });
            };
            scanPage.IsScanning = true;
            await NavigationUtils.PushAsync(Page.Navigation, scanPage, true, Modal);
        }

        /// <summary>Says what went wrong, then closes the scanner.  Returns false: the scan does not go on.</summary>
        public async Task<bool> ReportScanErrorAndCancelScanAsync(string title, string message, string ok)
        {
            await Device.InvokeOnMainThreadAsync(() => (ScannerPage ?? Page).DisplayAlert(title, message, ok));
            RestartScan = false;
            await CancelScanAsync();
            return false;
        }

        /// <summary>
        /// Says what went wrong and asks: accept scans again, cancel closes the scanner.
        /// Returns whether the scan goes on.
        /// </summary>
        public async Task<bool> ReportScanErrorAndHandleResponse(string title, string message, string accept, string cancel)
        {
            var tryAgain = await Device.InvokeOnMainThreadAsync(() => (ScannerPage ?? Page).DisplayAlert(title, message, accept, cancel));
            if (tryAgain)
            {
                RestartScan = true;
                _throttleScan = false;
                ResumeScanner();
            }
            else
            {
                RestartScan = false;
                await CancelScanAsync();
            }
            return tryAgain;
        }

        /// <summary>Stops the camera and takes the scanner page off the navigation when it is on top.</summary>
        public async Task CancelScanAsync()
        {
            var scanPage = ScannerPage;
            if (scanPage == null)
                return;
            switch (scanPage)
            {
                case AVScannerPage avScannerPage:
                    avScannerPage.ScannerView.IsScanning = false;
                    break;
                case ZXingScannerPage zxingScannerPage:
                    zxingScannerPage.IsScanning = false;
                    break;
            }
            var stack = Modal ? Page.Navigation.ModalStack : Page.Navigation.NavigationStack;
            if (stack.LastOrDefault() == scanPage)
                await Device.InvokeOnMainThreadAsync(() => NavigationUtils.PopAsync(Page.Navigation, true, Modal));
        }

        void ResumeScanner()
        {
            switch (ScannerPage)
            {
                case AVScannerPage avScannerPage:
                    avScannerPage.ScannerView.IsScanning = true;
                    avScannerPage.ScannerView.ResumeAnalysis();
                    break;
                case ZXingScannerPage zxingScannerPage:
                    zxingScannerPage.IsScanning = true;
                    zxingScannerPage.ResumeAnalysis();
                    break;
            }
        }
    }
}
