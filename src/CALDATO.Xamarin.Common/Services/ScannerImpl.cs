namespace CALDATO.Xamarin.Common.Services
{
    /// <summary>
    /// The three code scanners; the other names are the names the callers know them by.
    /// </summary>
    public enum ScannerImpl
    {
        iOSFenmetroNative,
        ZebraCrossing,
        MobileBarcodeScanner,

        AVCapture = iOSFenmetroNative,
        XamForms = iOSFenmetroNative,
        nativeScanner = iOSFenmetroNative,

        ZXing = ZebraCrossing,
        Scanner = ZebraCrossing,
        ZXingForms = ZebraCrossing,
        zXingScanner = ZebraCrossing
    }
}
