/*
 * Handles a scanned web-purchase QR code that carries a nonce and a merchant. It builds the
 * purchase page from a factory, starts that page's subscriber on the nonce, and logs in through a
 * loginUser mutation sent to the web purchase URL. On success it replaces the scanner page with
 * the purchase page. Errors thrown by LoginUserAsync carry set message fragments, and the
 * handler's catch filters match on those fragments. Each catch disposes the subscriber before
 * reporting, and some of them restart environment selection.
 */
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;

namespace CALDATO.Xamarin.Protocols.Services {
    /// <summary>
    /// Scans only QR codes and uses the private handler as the base class's scan callback.
    /// </summary>
    public class WebPurchaseLoginService : CALDATO.Xamarin.Common.Services.CodeScannerService {

        #region polymorphic Page management (Page parameter supplied by superclass)

        /// <summary>
        /// A factory, so each successful scan builds a fresh page.
        /// </summary>
        private System.Func<IProvideWebPurchaseSubscriber> CreateWebPurchasePage { get; }
        /// <summary>
        /// Holds the page made on the last scan. The subscriber below is read from it.
        /// </summary>
        private IProvideWebPurchaseSubscriber WebPurchasePage { get; set; }
        /// <summary>
        /// Exposed publicly and replaced on each well-formed scan. The catch blocks dispose it.
        /// </summary>
        public IWebPurchaseSubscriber Subscriber { get; private set; }

        /// <summary>
        /// Chooses iOSFenmetroNative on iOS and ZebraCrossing on every other platform.
        /// </summary>
        public WebPurchaseLoginService(global::Xamarin.Forms.Page page, System.Func<IProvideWebPurchaseSubscriber> webPurchasePage)
            : this(
                global::Xamarin.Essentials.DeviceInfo.Platform == global::Xamarin.Essentials.DevicePlatform.iOS ?
                    CALDATO.Xamarin.Common.Services.ScannerImpl.iOSFenmetroNative :
                    CALDATO.Xamarin.Common.Services.ScannerImpl.ZebraCrossing,
                page, webPurchasePage) { }

        public WebPurchaseLoginService(
            CALDATO.Xamarin.Common.Services.ScannerImpl scannerImpl,
            global::Xamarin.Forms.Page page, System.Func<CALDATO.Xamarin.Protocols.Services.IProvideWebPurchaseSubscriber> webPurchasePage
        ) : base(scannerImpl,
                new System.Collections.Generic.List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE },
                page, false
            )
        {
            CreateWebPurchasePage = webPurchasePage;
            WebPurchasePage = null;
            Subscriber = null;
            // Without this assignment the base class would not route scan results here.
            base.HandleScanResultAsync = HandleScanResultAsync;
        }

        #endregion
        #region overrides

        private async System.Threading.Tasks.Task HandleScanResultAsync(ZXing.Result result) {

            var qrCode = result.Text;
            if (qrCode != null) {
                // Just for testing
                System.Console.WriteLine("Scanned Barcode: " + qrCode.Length + " characters");

                var hapticFeedback = global::Xamarin.Forms.DependencyService.Get<CALDATO.Xamarin.Common.Services.IHapticFeedbackService>();

                try {

                    var json = Newtonsoft.Json.Linq.JObject.Parse(qrCode);
                    // Exactly two properties are accepted, "nonce" and "merchant".
                    if (json.Count == 2 && json.ContainsKey("nonce") && json.ContainsKey("merchant")) {

                        var nonce = json["nonce"]?.Value<string>();
                        var merchantName = json["merchant"]?.Value<string>();

                        await global::Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                            await hapticFeedback.ScanSuccessFeedbackAsync();

                        });

                        // The factory's result is cast to Page later, so it must be a Page as well
                        // as a subscriber provider.
                        WebPurchasePage = CreateWebPurchasePage();
                        Subscriber = WebPurchasePage.Subscriber;
                        // The subscription starts before the login mutation is sent. A login
                        // failure therefore leaves a running subscriber, and the catches dispose
                        // it.
                        await Subscriber.StartSubscriptionAsync(nonce);

                        // Throws InvalidOperationException on any GraphQL error. The message
                        // decides which catch handles it.
                        await LoginUserAsync(nonce);

                        // Go to the post-result page --> session started, active order, etc.

                        await global::Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                            // The scanner page is popped without animation, and the purchase page
                            // is then pushed non-modally.
                            await Page.Navigation.PopAsync(false);
                            await CALDATO.Xamarin.Common.Utils.NavigationUtils.PushAsync(Page.Navigation, (global::Xamarin.Forms.Page)WebPurchasePage, true, false);
                        });


                    } else {
                        _ = await ReportScanErrorAndHandleResponse($"Scan Error",
                            "Invalid code.  Do you want to try again?", $"Try Again", $"Cancel"
                        );
                    }

                } catch (System.InvalidOperationException ioe) when (ioe.Message.Contains("GraphQL error on LoginUser")) {

                    // The ?. guard covers failures before Subscriber was assigned, such as a JSON
                    // parse error.
                    Subscriber?.Dispose();
                    _ = await ReportScanErrorAndHandleResponse($"Scan Error",
                        "Invalid or expired code.  If you believe this may be in error, refresh the web purchase login page " +
                        "before retrying.  Do you want to try again?", $"Try Again", $"Cancel"
                    );

                } catch (System.InvalidOperationException ioe) when(ioe.Message.Contains(" is not a valid accounting entity in partition ")) {

                    // No way to log in... wait for subscription to activate
                    _ = await ReportScanErrorAndCancelScanAsync($"Scan Error", ioe.Message, "Ok");
                    // The filter matches both messages LoginUserAsync throws for this case,
                    // including the one prefixed with "Different Partition: ". That raw message is
                    // what the dialog shows.
                    await CancelScanAsync();
                    Subscriber.Dispose();

                } catch (GraphQL.Client.Http.GraphQLHttpRequestException e)
                    when (e.Message.StartsWith("The HTTP request failed with status code NotFound", System.StringComparison.OrdinalIgnoreCase)
                ) {

                    // A NotFound status disposes the subscriber, clears the URLs and restarts
                    // environment selection.
                    Subscriber?.Dispose();
                    _ = await ReportScanErrorAndCancelScanAsync(
                        $"Scan Error",
                        $"The service you attempted to log in to is not currently reachable.  " +
                           $"You will be asked to choose an environment again.",
                        $"Ok"
                    );
                    Config.Current.ClearUrls();
                    await Config.Flow.ConfigureAsync(CALDATO.Xamarin.Protocols.Services.ConfigFlowState.SelectEnvironment);
                    CALDATO.Xamarin.Protocols.Services.Config.OnChange(CALDATO.Xamarin.Protocols.Services.ConfigChangeType.Instance);

                } catch (System.Exception ex) {

                    // Any other failure disposes the subscriber, logs the exception and offers a
                    // retry.
                    Subscriber?.Dispose();
                    _logging.LogException(ex, true, $"{GetType().Name}.HandleScanResultAsync {ex.Message}",

                        ex.ExDict(Config.Current.SessionManagementUrl, "See LoginUserAsync Method")
                    );

                    _ = await ReportScanErrorAndHandleResponse($"Scan Error",
                        "Invalid or expired code.  Do you want to try again?", $"Try Again", $"Cancel"
                    );
                }

            } else {
                _logging.LogEvent(CALDATO.Xamarin.Common.Services.AppLogLevel.Error,
                    $"{GetType().Name}.HandleScanResultAsync QR-code was null ... should be impossible"
                );
                await CancelScanAsync();

            }

        }

        /// <summary>
        /// The accounting entity key comes from the current partition's legal entity, not from the
        /// QR code.
        /// </summary>
        private async System.Threading.Tasks.Task LoginUserAsync(string nonce) {

            // The variable $accountEntityKey is passed to the mutation's accountingEntityKey
            // argument.
            var mutation =
                @"mutation purchaseLogin($nonce: String!, $accountEntityKey: String!) " +
                @"{loginUser(nonce: $nonce, accountingEntityKey: $accountEntityKey) {sessionId activeOrderId}}";

            var vars = new {
                nonce,
                accountEntityKey = CALDATO.Xamarin.Protocols.Services.Config.Current.Partition.LegalEntity.Key
            };

            // Sent through Config.Current with the standard JWT, to the web purchase URL.
            var response = await CALDATO.Xamarin.Protocols.Services.Config.Current.SendMutationAsync<dynamic>(
                Config.Current.WebPurchaseUrl, Jwt.Standard, mutation, vars
            );

            if (!response.HasErrors()) {
                // Only whether a session id came back is written, not its value.
                System.Console.WriteLine($"Login Session Id received = {response.Data.loginUser.sessionId != null}");

            } else {

                // Only the first error message is inspected.
                var errorMsg = response.FirstErrorMessage();

                // Expected situation
                if (errorMsg.Contains(" is not a valid accounting entity in partition ")) {

                    // Tail and Head cut the partition id out of the error text.
                    var partitionId = errorMsg.Tail(" is not a valid accounting entity in partition ").Head(", ");

                    // When the id differs from the current partition's Id, the message is prefixed
                    // but still keeps the matched fragment.
                    if (!CALDATO.Xamarin.Protocols.Services.Config.Current.Partition.Id.Equals(partitionId))
                        throw new System.InvalidOperationException("Different Partition: " + errorMsg);

                    // Same partition: the server message is rethrown unchanged for the caller to
                    // display.
                    throw new System.InvalidOperationException(errorMsg);

                } else {
                    _logging.LogEvent(CALDATO.Xamarin.Common.Services.AppLogLevel.Error,
                        $"GraphQL error on LoginUser call.", response.ErrorDict(Config.Current.WebPurchaseUrl, mutation));
                    // This message matches the caller's "GraphQL error on LoginUser" filter.
                    throw new System.InvalidOperationException("GraphQL error on LoginUser call.");
                }

            }
        }

        #endregion
    }
}
