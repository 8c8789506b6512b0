/*
 * Checks, without a backend, the model and configuration rules the jobs depend on. It covers how
 * evidence properties are read from JSON into their kinds, what a barcode property derives from
 * its formats and reader, how constant-case enum values are read, how a scanner name maps to a
 * scanner, and how evidence-set snapshots compare. The tests do not depend on each other, but some
 * set Config's scanner, which is process-wide; the one that replaces the app's default scanner
 * name puts it back in finally.
 */
using System;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Protocols.Model;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using CALDATO.Xamarin.Protocols.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // The rules the jobs rest on that need no backend.
    public class RuleTests
    {
        /// <summary>
        /// Holds one property of each kind, chosen by __typename, plus one whose type name is
        /// unknown; the checks below index them by position, 0 to 6.
        /// </summary>
        const string PropertiesJson = @"{""id"":""es1"",""name"":""Delivery"",""properties"":[
            {""label"":""Note"",""evidenceProperty"":{""__typename"":""EvidencePropertyText"",""id"":""p1"",""key"":""note"",""propertyType"":""TEXT"",""multiline"":true}},
            {""evidenceProperty"":{""__typename"":""EvidencePropertyBarCode"",""id"":""p2"",""key"":""code"",""propertyType"":""BARCODE"",""formats"":[""QR_CODE""],""reader"":""Z_XING""}},
            {""evidenceProperty"":{""__typename"":""EvidencePropertyPhoto"",""id"":""p3"",""key"":""photo"",""propertyType"":""PHOTO"",""compression"":0.5}},
            {""evidenceProperty"":{""__typename"":""EvidencePropertySignature"",""id"":""p4"",""key"":""sig"",""propertyType"":""SIGNATURE""}},
            {""evidenceProperty"":{""__typename"":""EvidencePropertyHtmlStaticDocSignature"",""id"":""p5"",""key"":""SbMobileUserAgreement"",""propertyType"":""HTML_STATIC_DOC_SIGNATURE"",""docHash"":""abc""}},
            {""evidenceProperty"":{""__typename"":""EvidencePropertyPickList"",""id"":""p6"",""key"":""pick"",""propertyType"":""PICK_LIST"",""values"":[""a"",""b""]}},
            {""evidenceProperty"":{""__typename"":""SomethingNew"",""id"":""p7"",""key"":""new"",""propertyType"":""NEW""}}]}";

        [Fact]
        public void FromJsonGivesEachPropertyItsKind()
        {
            var set = EvidenceSet.FromJson(PropertiesJson);

            Assert.Equal("Delivery", set.Name);
            Assert.True(((EvidencePropertyText)set.Properties[0].EvidenceProperty).Multiline);
            Assert.Equal("Z_XING", ((EvidencePropertyBarCode)set.Properties[1].EvidenceProperty).Reader);
            Assert.Equal(0.5m, ((EvidencePropertyPhoto)set.Properties[2].EvidenceProperty).Compression);
            Assert.IsType<EvidencePropertySignature>(set.Properties[3].EvidenceProperty);
            Assert.Equal("abc", ((EvidencePropertyHtmlStaticDocSignature)set.Properties[4].EvidenceProperty).DocHash);
            Assert.Equal(new[] { "a", "b" }, ((EvidencePropertyPickList)set.Properties[5].EvidenceProperty).Values);
            // Checks the exact type, unlike IsType: the unknown typename falls back to the base
            // EvidenceProperty and not to a subclass.
            Assert.Equal(typeof(EvidenceProperty), set.Properties[6].EvidenceProperty.GetType());
        }

        [Fact]
        public void BarCodeFormatsTextsAndScanner()
        {
            // NO_SUCH_FORMAT is dropped from PossibleFormats, which leaves only QR_CODE; a QR-only
            // property is 2D and takes the default texts and width 95.
            var qr = new EvidencePropertyBarCode { Formats = new() { "QR_CODE", "NO_SUCH_FORMAT" }, Reader = "NATIVE" };
            Assert.True(qr.Is2d);
            Assert.Equal(new[] { ZXing.BarcodeFormat.QR_CODE }, qr.PossibleFormats);
            Assert.Equal("Hold up to the QR Code", qr.TopTextToDisplay);
            Assert.Equal("Scanning will happen automatically", qr.BottomTextToDisplay);
            Assert.Equal(95, qr.DefaultWidth);
            // A NATIVE reader turns the preferred MobileBarcodeScanner into iOSFenmetroNative.
            Assert.Equal(ScannerImpl.iOSFenmetroNative, qr.ScannerToUse(ScannerImpl.MobileBarcodeScanner));

            // With no formats given, the property is 1D and its possible formats include CODE_128;
            // its own texts replace the defaults and the width is 300.
            var any1d = new EvidencePropertyBarCode { TopText = "Scan the parcel", BottomText = "Hold still", Reader = "DEFAULT" };
            Assert.True(any1d.Is1d);
            Assert.Contains(ZXing.BarcodeFormat.CODE_128, any1d.PossibleFormats);
            Assert.Equal("Scan the parcel", any1d.TopTextToDisplay);
            Assert.Equal("Hold still", any1d.BottomTextToDisplay);
            Assert.Equal(300, any1d.DefaultWidth);
            // A DEFAULT reader keeps the scanner passed in, while Z_XING always gives
            // ZebraCrossing.
            Assert.Equal(ScannerImpl.MobileBarcodeScanner, any1d.ScannerToUse(ScannerImpl.MobileBarcodeScanner));
            Assert.Equal(ScannerImpl.ZebraCrossing, new EvidencePropertyBarCode { Reader = "Z_XING" }.ScannerToUse(ScannerImpl.MobileBarcodeScanner));

            // A mix of 2D and 1D formats gets the generic text, and ZXingPossibleFormats keeps the
            // order in which the formats were given.
            var mixed = new EvidencePropertyBarCode { Formats = new() { "QR_CODE", "CODE_39" } };
            Assert.Equal("Hold up to the Code", mixed.TopTextToDisplay);
            Assert.Equal(new[] { ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39 }, mixed.ZXingPossibleFormats);
        }

        [Fact]
        public void ConstantCaseEnumsAreRead()
        {
            var settings = new JsonSerializerSettings { Converters = { new ConstantCaseEnumWorkaroundConverter() } };

            // Upper constant case and lower case both map to the PascalCase member, and the number
            // 1 gives Disabled; an unknown name throws a JsonException or a subclass of it.
            Assert.Equal(DeviceAppAuthStatus.KeyMismatch, JsonConvert.DeserializeObject<DeviceAppAuthStatus>("\"KEY_MISMATCH\"", settings));
            Assert.Equal(DeviceAppAuthStatus.ForceUpgrade, JsonConvert.DeserializeObject<DeviceAppAuthStatus>("\"force_upgrade\"", settings));
            Assert.Equal(DeviceAppAuthStatus.Disabled, JsonConvert.DeserializeObject<DeviceAppAuthStatus>("1", settings));
            Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<DeviceAppAuthStatus>("\"NO_SUCH_STATUS\"", settings));
        }

        [Fact]
        public void QRCodeScannerFollowsTheName()
        {
            // A known name selects its scanner and is kept as the name.
            Config.SetQRCodeScanner("Mobile Barcode Scanner");
            Assert.Equal("Mobile Barcode Scanner", Config.QRCodeScanner);
            Assert.Equal(ScannerImpl.MobileBarcodeScanner, Config.Scanner);

            Config.SetQRCodeScanner("iOS Fenmetro Native");
            Assert.Equal(ScannerImpl.iOSFenmetroNative, Config.Scanner);

            // an unknown name is the device default, which is ZXing off iOS
            Config.SetQRCodeScanner("Some Scanner");
            Assert.Equal("Device Default", Config.QRCodeScanner);
            Assert.Equal(ScannerImpl.ZebraCrossing, Config.Scanner);

            // an app's own default scanner is taken as it is, and the device default stays the platform's
            var defaultScannerName = typeof(Config).GetProperty(nameof(Config.DefaultScannerName));
            var appDefault = Config.DefaultScannerName;
            defaultScannerName.SetValue(null, "Mobile Barcode Scanner");
            try
            {
                Config.SetQRCodeScanner("Mobile Barcode Scanner");
                Assert.Equal(ScannerImpl.MobileBarcodeScanner, Config.Scanner);
                Config.SetQRCodeScanner("Device Default");
                // Even with the app default set to Mobile Barcode Scanner, Device Default still
                // resolves to ZebraCrossing.
                Assert.Equal(ScannerImpl.ZebraCrossing, Config.Scanner);
            }
            finally
            {
                defaultScannerName.SetValue(null, appDefault);
            }
        }

        [Fact]
        public void AccountingEntityReadsItsConsolidatedIds()
        {
            // The consolidatedIds array is read into ConsolidatedIdsIds in its order.
            var entity = new _AccountingEntity(JObject.Parse(@"{""consolidatedIds"":[""ae2"",""ae3""]}"));
            Assert.Equal(new[] { "ae2", "ae3" }, entity.ConsolidatedIdsIds);
        }

        [Fact]
        public void EvidenceSetAsOfIsEqualByBase64IdAndTime()
        {
            // A fixed UTC time, so snapshots with equal times differ only in how the id is
            // written.
            var asOf = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var guid = Guid.NewGuid().ToString();
            var loaded = new EvidenceSetAsOf(new EvidenceSet { Id = guid }, asOf);

            Assert.Equal(loaded, new EvidenceSetAsOf(guid, asOf));
            // A snapshot built from the set, one from the plain GUID string and one from its
            // ToBase64Id form are equal and hash alike; a time one second later or another GUID
            // makes them unequal.
            Assert.Equal(loaded, new EvidenceSetAsOf(guid.ToBase64Id(), asOf));
            Assert.Equal(loaded.GetHashCode(), new EvidenceSetAsOf(guid.ToBase64Id(), asOf).GetHashCode());
            Assert.NotEqual(loaded, new EvidenceSetAsOf(guid, asOf.AddSeconds(1)));
            Assert.NotEqual(loaded, new EvidenceSetAsOf(Guid.NewGuid().ToString(), asOf));
        }
    }
}
