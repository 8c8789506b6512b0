using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Protocols.Services;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class EvidenceSet
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonIgnore]
        public string IdB64 => IdUtils.ToBase64Id(Id);

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("properties")]
        public List<EvidencePropertyConfig> Properties { get; set; }

        /// <summary>
        /// Always use Converter.Settings here. Its EvidencePropertyConverter picks the subclass
        /// from __typename, and without it every property would come back as a plain
        /// EvidenceProperty with its subtype fields dropped. Dates are read as UTC by the same
        /// settings.
        /// </summary>
        public static EvidenceSet FromJson(string json) => JsonConvert.DeserializeObject<EvidenceSet>(json, Converter.Settings);

        /// <summary>
        /// Loads the evidence set as it stood at queryTime. Throws InvalidOperationException when
        /// the response has errors or when no set is returned.
        /// </summary>
        public static async Task<EvidenceSet> LoadAsOfAsync(string evidenceSetId, DateTime queryTime)
        {

            var vars = new {id = evidenceSetId, asOf = queryTime};

            // Every field a subclass needs must be listed in its inline fragment, and __typename
            // must stay in the selection. A field left out of the query stays null on the
            // deserialized object. The id fields are requested with LOCAL scope.
            var response = await Config.Current.SendQueryAsync<ResponseModel<dynamic>>(Config.Current.EvidenceUrl, Jwt.Standard, 
                "query GetEvidenceSet($id:String! $asOf:Date){model:evidenceSet(id:$id asOf:$asOf){id(scope:LOCAL) name description properties{label labelVisible required evidenceProperty{__typename id(scope:LOCAL) key label propertyType required ... on EvidencePropertyText{placeholder multiline} ... on EvidencePropertyPhoto{resolution compression} ... on EvidencePropertyBarCode{formats reader topText bottomText height width} ... on EvidencePropertySignature{imageFormat crop strokeWidth padding nameRequirement placeholder} ... on EvidencePropertyHtmlStaticDocSignature{docHash androidBodyStyle iosBodyStyle wetSignature nameRequirement minimumNameLength androidAcceptanceHtml androidInitialScale iosAcceptanceHtml} ... on EvidencePropertyPickList{headerText values multiSelect} }}}}", 
                vars);

            if (response.HasErrors())
            {
                throw new InvalidOperationException(GraphQLUtil.FirstErrorMessage(response));
            }

            if (response.Data?.Model == null)
                throw new InvalidOperationException($"No evidence set {evidenceSetId} as of {queryTime}");

            // Goes back through JSON text so that FromJson applies its own converter and date
            // settings rather than whatever the GraphQL client used.
            string json = response.Data.Model.ToString();
            return EvidenceSet.FromJson(json);
        }
    }

    /// <summary>
    /// How one property is used within one evidence set. The set-level label and required flag are
    /// kept beside the property's own values.
    /// </summary>
    public class EvidencePropertyConfig 
    {
        [JsonProperty("label")]
        public string Label { get; set; } //overrides the property's default label

        [JsonProperty("labelVisible")]
        public bool? LabelVisible { get; set; } // whether or not the property's label should be shown in the UI

        // Note: This is named differently from evidenceProperty.required to prevent collision
        [JsonProperty("required")]
        public bool? PropertyRequired { get; set; } // whether or not the property should be required for this evidence set, a collection of properties for said evidence set

        [JsonProperty("evidenceProperty")]
        public EvidenceProperty EvidenceProperty { get; set; }
    }

    /// <summary>
    /// Base type for every property kind. The converter chooses the concrete subclass from
    /// TypeName, so an unrecognised TypeName keeps only the fields declared here.
    /// </summary>
    public class EvidenceProperty
    {
        [JsonProperty("__typename")]
        public string TypeName { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonIgnore]
        public string IdB64 => IdUtils.ToBase64Id(Id);

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("propertyType")]
        public string PropertyType { get; set; } // (TEXT = 0, BARCODE = 1, PHOTO = 2, SIGNATURE = 3, HTML_STATIC_DOC_SIGN = 4, PICK_LIST = 5)

        [JsonProperty("required")]
        public bool Required { get; set; } // whether or not the property is required, a property
    }

    /// <summary>
    /// Barcode capture settings. Formats drives both the ZXing format list and the 1-D/2-D
    /// decision, which in turn picks the default sizes and prompt texts.
    /// </summary>
    public class EvidencePropertyBarCode : EvidenceProperty
    {
        //array of barcode formats that the app should listen for
        [JsonProperty("formats")]
        public List<string> Formats { get; set; } //enumeration of:CODABAR, CODE_39, CODE_93, CODE_128, EAN_8, EAN_13, UPC_A, UPC_E, UPC_EAN_EXTENSION, ITF, GS_1_DATABAR, GS_1_DATABAR_EXPANDED, MSI, PLESSEY, IMB, AZTEC, DATA_MATRIX, MAXICODE, QR_CODE, PDF_417

        //the scanner to use, 
        //NATIVE - uses the device’s built in native scanner, 
        //Z_XING - uses the 3rd party ZXing.net barcode scanner library, 
        //DEFAULT - Uses whatever the app-wide configured scanner is for this environment
        [JsonProperty("reader")]
        public string Reader { get; set; } //enumeration of:NATIVE, Z_XING, DEFAULT

        //text to display at the top of the barcode area
        [JsonProperty("topText")]
        public string TopText { get; set; } //a message to display in the app

        //text to display at the bottom of the barcode area
        [JsonProperty("bottomText")]
        public string BottomText { get; set; } //a message to display in the app

        //the height of the area to use barcode area
        [JsonProperty("height")]
        public int? Height { get; set; }

        //the width of the area to use barcode area
        [JsonProperty("width")]
        public int? Width { get; set; }

        /// <summary>
        /// Both caches fill on first read and are never reset, so changing Formats afterwards has
        /// no effect on them.
        /// </summary>
        [JsonIgnore] private bool? _is2d = null; //determined by list of barcode formats

        [JsonIgnore] private List<ZXing.BarcodeFormat> _ZXingPossibleFormats = null;

        // ReSharper disable once InconsistentNaming
        [JsonIgnore] public List<ZXing.BarcodeFormat> ZXingPossibleFormats
        {
            get
            {
                // Callers get the cached instance itself, so modifying the returned list modifies
                // the cache.
                if (_ZXingPossibleFormats != null) return _ZXingPossibleFormats;
                _ZXingPossibleFormats = new List<ZXing.BarcodeFormat>(Formats?.Count ?? 0);
                // A null Formats caches an empty list, which makes PossibleFormats fall back to
                // the defaults.
                if (Formats is null) return _ZXingPossibleFormats;
                foreach (string format in Formats)
                {
                    // Unrecognised strings are skipped silently. For example, ["QR_CODE", "FOO"]
                    // gives [QR_CODE], and ["FOO"] gives an empty list.
                    switch (format)
                    {
                        //codabar
                        case "CODABAR":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.CODABAR);
                            break;
                        // 1-D formats

                        //Code 39 is used in most industrial applications where data needs to be encoded. 
                        //It is a discrete, variable length, self-checking symbology.  
                        //It can encode upper and lower case letters, numbers, and several special characters and symbols.
                        case "CODE_39":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.CODE_39);
                            break;

                        //This is an alphanumeric symbology (it encodes numbers and uppercase letters) that uses four element, nine module lettering. 
                        //Code 93 was created to complement Code 39, providing a smaller, higher-density symbol.
                        case "CODE_93":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.CODE_93);
                            break;

                        //This barcode family of symbologies optimizes shape based on the amount of data being encoded.
                        //Some variants will alter the content to create a more desirable code.
                        case "CODE_128":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.CODE_128);
                            break;

                        //EAN/UPC stands for European/Universal Product Code.
                        //It is a linear barcode commonly seen on retail packaging.
                        //Some EAN/UPC variants are very similar to one another with minor variances in their encoding tables.
                        //EAN-8 is a shortened version of EAN-13 that is sometimes seen on very small packages.

                        case "EAN_8":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.EAN_8);
                            break;

                        case "EAN_13":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.EAN_13);
                            break;

                        case "UPC_A":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.UPC_A);
                            break;

                        case "UPC_E":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.UPC_E);
                            break;

                        case "UPC_EAN_EXTENSION":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.UPC_EAN_EXTENSION);
                            break;

                        case "ITF":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.ITF);
                            break;

                        //GS1 DataBar (previously called RSS-14 and RSS-Expanded) is a 1-D and stacked symbology that can encode the GS1 element strings.
                        case "GS_1_DATABAR":
                            // The GS1 DataBar names map onto ZXing's RSS_14 and RSS_EXPANDED.
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.RSS_14);
                            break;

                        case "GS_1_DATABAR_EXPANDED":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.RSS_EXPANDED);
                            break;

                        //Used in warehouse and distribution centers, the eight element symbology is a high-density code that can encode digits 0-9.
                        //It also supports one check digit. Also known as Modified Plessey.
                        case "MSI":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.MSI);
                            break;

                        //One of the earliest barcode symbologies possessing a high data density and security.
                        case "PLESSEY":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.PLESSEY);
                            break;

                        //(Intelligent Mail barcode) is a 65-bar code for use on mail in the United States. 
                        //The IMb convey 31 to 94 binary bits of data as well as a tracking number.
                        case "IMB":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.IMB);
                            break;

                        // 2-D formats

                        //Originated in the 90's, AZTEC code is 2d with a distinctive bulls eye bullet in the center..
                        case "AZTEC":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.AZTEC);
                            break;

                        //Highly robust and high density 2d code with one or two data layers
                        case "DATA_MATRIX":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.DATA_MATRIX);
                            break;

                        //MAXICODE is a 2d code intended for package shipments, with its distinctive "bulls eye" center for positioning
                        case "MAXICODE":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.MAXICODE);
                            break;

                        //QR code is a 2d matrix code that is one of the most popular for mobile device readers.
                        //It uses distinctive positioning squares at the corners of the symbol.
                        case "QR_CODE":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.QR_CODE);
                            break;

                        //A 2d "stacked matrix" code made up of rows of barcode data, each read like a small 1d code with error checking.
                        case "PDF_417":
                            _ZXingPossibleFormats.Add(ZXing.BarcodeFormat.PDF_417);
                            break;
                    }
                }
                return _ZXingPossibleFormats;
            }
        }

        /// <summary>
        /// An empty result falls back to DefaultPossibleFormats. With no Formats at all, Is2d is
        /// false, so the full 1-D list is used.
        /// </summary>
        [JsonIgnore] public List<ZXing.BarcodeFormat> PossibleFormats => ZXingPossibleFormats is { Count: > 0 } ? ZXingPossibleFormats : DefaultPossibleFormats;

        /// <summary>
        /// A new list is built on every read. PDF_417 appears in both the 1-D and the 2-D list.
        /// </summary>
        [JsonIgnore]
        public List<ZXing.BarcodeFormat> DefaultPossibleFormats => Is1d
            ? new List<ZXing.BarcodeFormat>()
            {
                ZXing.BarcodeFormat.All_1D,
                ZXing.BarcodeFormat.EAN_8,
                ZXing.BarcodeFormat.EAN_13,
                ZXing.BarcodeFormat.IMB,
                ZXing.BarcodeFormat.ITF,
                ZXing.BarcodeFormat.MSI,
                ZXing.BarcodeFormat.PDF_417,
                ZXing.BarcodeFormat.RSS_14,
                ZXing.BarcodeFormat.CODE_39,
                ZXing.BarcodeFormat.CODE_93,
                ZXing.BarcodeFormat.CODE_128,
                ZXing.BarcodeFormat.UPC_A,
                ZXing.BarcodeFormat.UPC_E,
                ZXing.BarcodeFormat.CODABAR,
                ZXing.BarcodeFormat.PLESSEY,
                ZXing.BarcodeFormat.RSS_EXPANDED,
                ZXing.BarcodeFormat.UPC_EAN_EXTENSION,
            }
            : new List<ZXing.BarcodeFormat>() { ZXing.BarcodeFormat.AZTEC, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.DATA_MATRIX, ZXing.BarcodeFormat.MAXICODE, ZXing.BarcodeFormat.PDF_417 };

        [JsonIgnore]
        public bool Is2d
        {
            get
            {
                if (!_is2d.HasValue)
                {
                    // Only QR_CODE, AZTEC, DATA_MATRIX and MAXICODE make the set 2-D, and one of
                    // them is enough. ["PDF_417"] counts as 1-D, while ["QR_CODE", "EAN_13"]
                    // counts as 2-D.
                    _is2d = Formats != null && (Formats.Contains("QR_CODE") || Formats.Contains("AZTEC") || Formats.Contains("DATA_MATRIX") || Formats.Contains("MAXICODE"));
                }

                return _is2d.Value;
            }
        }

        [JsonIgnore]
        public bool Is1d => !Is2d;

        /// <summary>
        /// 1-D codes get a short, wide default area (300 x 80); 2-D codes get a square one (95 x
        /// 95).
        /// </summary>
        [JsonIgnore]
        public int DefaultHeight => (Is1d ? 80 : 95);

        [JsonIgnore]
        public int DefaultWidth => (Is1d ? 300 : 95);

        /// <summary>
        /// An empty TopText is treated like null. With Formats ["QR_CODE"] the set is 2-D with one
        /// possible format, so the text is "Hold up to the QR Code". With ["QR_CODE", "AZTEC"] it
        /// is "Hold up to the Code".
        /// </summary>
        [JsonIgnore]
        public string TopTextToDisplay =>
            //if the text msd has been set, use that
            //otherwise, 
            //  if all the formats are 1D, the app knows they are looking for a barcode, use: Hold up to the Barcode
            //	else if there is more than one type of barcode being accepted by the scanner, use Hold up to the Code
            //	else if the scanner is set to scann 2D codes, the app knows they are looking for a QR code, "Hold up to the QR Code"
            //  else, use: "Hold up to the Code"

            string.IsNullOrEmpty(TopText) ? (Is1d ? "Hold up to the Barcode" : PossibleFormats.Count > 1 ? "Hold up to the Code" : PossibleFormats.Contains(ZXing.BarcodeFormat.QR_CODE) ? "Hold up to the QR Code" : "Hold up to the Code") : TopText;

        [JsonIgnore]
        public string BottomTextToDisplay =>
            //if the text has been set, display that
            //otherwise use: "Scanning will happen automatically"
            string.IsNullOrEmpty(BottomText) ? "Scanning will happen automatically" : BottomText;

        /// <summary>
        /// NATIVE and Z_XING force a specific scanner. DEFAULT, null and any other value all use
        /// configuredScanner.
        /// </summary>
        public ScannerImpl ScannerToUse(ScannerImpl configuredScanner)
        {
            return Reader switch
            {
                "NATIVE" => ScannerImpl.iOSFenmetroNative,
                "Z_XING" => ScannerImpl.ZebraCrossing,
                "DEFAULT" => configuredScanner,
                _ => configuredScanner,
            };
        }
    }

    public class EvidencePropertyText : EvidenceProperty
    {
        //text to be put into the placeholder centered while in edit mode, default: ""
        [JsonProperty("placeholder")]
        public string Placeholder { get; set; }

        //whether or not the app should display the property's multiline editor, default: false
        [JsonProperty("multiline")]
        public bool? Multiline { get; set; } 
    }

    public class EvidencePropertyPickList : EvidenceProperty
    {
        //text to be put as a header label of the picker dialog, default: ""
        [JsonProperty("headerText")]
        public string HeaderText { get; set; }

        //list of possible values, eg: "Male","Female"
        [JsonProperty("values")]
        public List<string> Values { get; set; }

        //whether or not the app should allow multiple selection, default=false
        [JsonProperty("multiSelect")]
        public bool? MultiSelect { get; set; } 
    }

    public class EvidencePropertyPhoto : EvidenceProperty
    {
        //the resolution to use when taking the photo, defaults to PHOTO
        [JsonProperty("resolution")]
        public string Resolution { get; set; } //-enum: COMPRESSED,THUMBNAIL,SCREEN,HIGH,PHOTO

        //the compression ratio to use when compressing the image, default 0.5
        [JsonProperty("compression")]
        public decimal? Compression { get; set; } //0.0 - 1.0
    }

    public class EvidencePropertySignature : EvidenceProperty
    {
        //the image type to use when storing the signature, defaults to PNG
        [JsonProperty("imageFormat")]
        public string ImageFormat { get; set; } //-enum: PNG,JPEG

        //whether or not to crop the image, defaults to true
        [JsonProperty("crop")]
        public bool? Crop { get; set; }

        //the width of the signature's pen stroke, defaults to 6.75
        [JsonProperty("strokeWidth")]
        public double? StrokeWidth { get; set; } //0.0 - 20.0

        //the bitmap result's padding once cropped, defaults to 4.5
        [JsonProperty("padding")]
        public double? Padding { get; set; } //0.0 - 50.0

        //the requirement for the name of the person signing, defaults to TEXT
        [JsonProperty("nameRequirement")]
        public string NameRequirement { get; set; } //-enum: NONE,OPTIONAL,TEXT

        //text to be put into the placeholder centered while in edit mode, default: ""
        [JsonProperty("placeholder")]
        public string Placeholder { get; set; }
    }

    public class EvidencePropertyHtmlStaticDocSignature : EvidenceProperty
    {
        //or small doc to display in the app for the user to agree to prior to acknowledging, default: ""
        [JsonProperty("docHash")]
        public string DocHash { get; set; } = null;

        //css style definitions to apply to the body of the document prior to signature, applied to android view, default: ""
        [JsonProperty("androidBodyStyle")]
        public string AndroidBodyStyle { get; set; } = null;

        //css style definitions to apply to the body of the document prior to signature, applied to ios view, default: ""
        [JsonProperty("iosBodyStyle")]
        public string IOSBodyStyle { get; set; } = null;

        //flag indicating that the agreement should be acknowledged with a drawn or wet signature, default: false
        [JsonProperty("wetSignature")]
        public bool? WetSignature { get; set; }

        //requirements of the name for the person acknowledging the agreement, default: NONE
        [JsonProperty("nameRequirement")]
        public string NameRequirement { get; set; }

        //the minimum length required for the name on the acknowledgement, default: 2
        [JsonProperty("minimumNameLength")]
        public int? MinimumNameLength { get; set; }

        //html to display to user while requesting agree/disagree to the document, applied to android view, default: "Do you agree?"
        [JsonProperty("androidAcceptanceHtml")]
        public string AndroidAcceptanceHtml { get; set; }

        //android setting for initial zoom level of document, typically 100% = some number that allows full width
        [JsonProperty("androidInitialScale")]
        public int? AndroidInitialScale { get; set; }

        //html to display to user while requesting agree/disagree to the document, applied to ios view, default: "Do you agree?"
        [JsonProperty("iosAcceptanceHtml")]
        public string IOSAcceptanceHtml { get; set; }

        //components of the certainty of the capture, added before it starts
        [JsonProperty("certaintyComponents")]
        public List<JObject> CertaintyComponents { get; set; } = new List<JObject>();
    }

    public static class Serialize
    {
        /// <summary>
        /// Uses the same settings as FromJson, so DateTime values are converted to UTC and written
        /// as ISO strings.
        /// </summary>
        public static string ToJson(this DeviceAppEvidenceSet self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// Metadata properties such as $type are not acted on. DateParseHandling.None keeps date
        /// text as strings while the converter loads a JObject, which leaves parsing to
        /// IsoDateTimeConverter. A time without an offset is assumed to be UTC.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = System.Globalization.DateTimeStyles.AdjustToUniversal|System.Globalization.DateTimeStyles.AssumeUniversal },
                new EvidencePropertyConverter()
            }
        };
    }

    public class EvidencePropertyConverter : JsonConverter
    {
        /// <summary>
        /// Also matches subclasses, so a subclass requested directly still goes through ReadJson
        /// and is chosen by __typename.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(EvidenceProperty).IsAssignableFrom(objectType);
        }
        public override object ReadJson(global::Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var item = JObject.Load(reader);
            // Unknown type names fall back to the base class, dropping subtype fields rather than
            // failing.
            EvidenceProperty prop = item["__typename"].Value<string>() switch
            {
                "EvidencePropertyBarCode" => new EvidencePropertyBarCode(),
                "EvidencePropertyText" => new EvidencePropertyText(),
                "EvidencePropertyPickList" => new EvidencePropertyPickList(),
                "EvidencePropertyPhoto" => new EvidencePropertyPhoto(),
                "EvidencePropertySignature" => new EvidencePropertySignature(),
                "EvidencePropertyHtmlStaticDocSignature" => new EvidencePropertyHtmlStaticDocSignature(),
                "EvidenceProperty" => new EvidenceProperty(),
                _ => new EvidenceProperty()
            };

            // Populate reads from a fresh reader over the loaded JObject. Calling
            // serializer.Deserialize for an EvidenceProperty type would route back into this
            // converter and recurse without end.
            serializer.Populate(item.CreateReader(), prop);

            return prop;
        }

        public override void WriteJson(global::Newtonsoft.Json.JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writing is not supported, so serializing any EvidenceProperty with these settings
            // throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
