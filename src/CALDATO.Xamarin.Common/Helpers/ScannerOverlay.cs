using ZXing.Net.Mobile.Forms;

namespace CALDATO.Xamarin.Common.Helpers
{
    /// <summary>The texts shown over the camera picture of a scanner page.</summary>
    public class ScannerOverlay : ZXingDefaultOverlay
    {
    }
}
