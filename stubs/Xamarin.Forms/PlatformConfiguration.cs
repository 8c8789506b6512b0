// Stands in for the Xamarin.Forms platform-specifics that ConfigFlow calls on iOS:
// page.On<PlatformConfiguration.iOS>().SetModalPresentationStyle(...).  The console has no modal
// presentation styles, so the setting changes nothing.  (In Xamarin.Forms the extension lives in
// PlatformConfiguration.iOSSpecific; here it is in Xamarin.Forms, the namespace its caller imports.)
namespace Xamarin.Forms
{
    public interface IConfigPlatform
    {
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
        TElement Element { get; }
    }

    internal sealed class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
        public PlatformElementConfiguration(TElement element) => Element = element;

        public TElement Element { get; }
    }

    public static class PlatformConfigurationExtensions
    {
        public static IPlatformElementConfiguration<PlatformConfiguration.iOS, Page> SetModalPresentationStyle(
            this IPlatformElementConfiguration<PlatformConfiguration.iOS, Page> config,
            PlatformConfiguration.iOSSpecific.UIModalPresentationStyle value) => config;
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class iOS : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public enum UIModalPresentationStyle
    {
        FullScreen,
        FormSheet,
        Automatic,
        OverFullScreen,
        PageSheet
    }
}
