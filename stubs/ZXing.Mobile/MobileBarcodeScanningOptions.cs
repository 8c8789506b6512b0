// Stands in for ZXing.Net.Mobile's MobileBarcodeScanningOptions (the camera's settings).
using System.Collections.Generic;
using ZXing;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }
}
