namespace CALDATO.Xamarin.Common.Services
{
    /// <summary>
    /// The three code scanners.
    /// </summary>
    public enum ScannerImpl
    {
        /// <summary>
        /// Declaration order fixes the underlying values, starting at zero.
        /// </summary>
        iOSFenmetroNative,
        ZebraCrossing,
        MobileBarcodeScanner
    }
}
