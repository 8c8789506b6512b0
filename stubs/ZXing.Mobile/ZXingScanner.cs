// Stands in for ZXing.Net.Mobile.Forms (the camera): ZXingScannerView, ZXingScannerPage and
// ZXingDefaultOverlay.  The camera "sees" the next line typed on the console while it is scanning,
// analysing and its page is on top of the screen; it reads through ConsoleScreen.AskAsync.
// One result at a time: after raising OnScanResult it reads no more until scanning is started
// again (IsScanning = true) or analysis is resumed.  An empty line is the Back button: the page
// leaves the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerView : View
    {
        readonly object _lock = new object();
        bool _scanning;
        bool _analyzing = true;
        bool _holding;
        bool _reading;

        public event ScanResultDelegate OnScanResult;

        public MobileBarcodeScanningOptions Options { get; set; }

        public bool IsScanning
        {
            get => _scanning;
            set => SetState(value, _analyzing);
        }

        public bool IsAnalyzing
        {
            get => _analyzing;
            set => SetState(_scanning, value);
        }

        public void PauseAnalysis() => IsAnalyzing = false;

        public void ResumeAnalysis() => IsAnalyzing = true;

        internal override void OnPageOnTop() => StartReading();

        void SetState(bool scanning, bool analyzing)
        {
            lock (_lock)
            {
                if (scanning && analyzing)
                    _holding = false;
                _scanning = scanning;
                _analyzing = analyzing;
            }
            StartReading();
        }

        Page FindPage()
        {
            Element element = this;
            while (element != null && !(element is Page))
                element = element.Parent;
            return (Page)element;
        }

        bool Sees(Page page) => _scanning && _analyzing && !_holding && page != null && page.IsOnTop;

        void StartReading()
        {
            var page = FindPage();
            lock (_lock)
            {
                if (_reading || !Sees(page))
                    return;
                _reading = true;
            }
            _ = ReadAsync(page);
        }

        async Task ReadAsync(Page page)
        {
            Console.WriteLine();
            page.PrintScreen();
            var format = Options?.PossibleFormats?.FirstOrDefault() ?? BarcodeFormat.QR_CODE;
            while (true)
            {
                lock (_lock)
                {
                    if (!Sees(page))
                    {
                        _reading = false;
                        return;
                    }
                }
                string line;
                try
                {
                    line = await page.AskOnScreenAsync("[camera] type the code it sees (an empty line: Back)");
                }
                catch (OperationCanceledException)
                {
                    continue;
                }
                if (line == null)
                {
                    lock (_lock)
                        _reading = false;
                    return;
                }
                if (line.Length == 0)
                {
                    await GoBackAsync(page);
                    continue;
                }
                lock (_lock)
                {
                    if (!Sees(page))
                        continue;
                    // ZXing.Net.Mobile has no such hold: it keeps raising OnScanResult for each
                    // code it finds while scanning is on.
                    _holding = true;
                }
                // The format is the first of Options.PossibleFormats, else QR_CODE, rather than
                // the one detected, and the raw bytes and result points are null.
                OnScanResult?.Invoke(new Result(line, null, null, format));
            }
        }

        static Task GoBackAsync(Page page)
        {
            var navigation = page.Navigation;
            if (navigation.ModalStack.LastOrDefault() == page)
                return navigation.PopModalAsync();
            return navigation.PopAsync();
        }
    }

    public class ZXingDefaultOverlay : View
    {
        public string TopText { get; set; }
        public string BottomText { get; set; }

        internal override IEnumerable<string> ScreenTexts() =>
            new[] { TopText, BottomText }.Where(t => !string.IsNullOrEmpty(t));
    }

    public class ZXingScannerPage : ContentPage
    {
        readonly ZXingScannerView _scannerView;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            _scannerView = new ZXingScannerView { Options = options };
            _scannerView.OnScanResult += result => OnScanResult?.Invoke(result);
            Content = new StackLayout { Children = { _scannerView, customOverlay ?? new ZXingDefaultOverlay() } };
        }

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning
        {
            get => _scannerView.IsScanning;
            set => _scannerView.IsScanning = value;
        }

        public bool IsAnalyzing
        {
            get => _scannerView.IsAnalyzing;
            set => _scannerView.IsAnalyzing = value;
        }

        public void PauseAnalysis() => _scannerView.PauseAnalysis();

        public void ResumeAnalysis() => _scannerView.ResumeAnalysis();
    }
}
