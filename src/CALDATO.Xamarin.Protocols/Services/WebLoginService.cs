/*
 * Handles a scanned web-login QR code: it checks the code's JSON shape, matches its config URL
 * against the active environment, sends a GraphQL loginUser mutation with the code's nonce, and
 * then navigates away. The base scanner calls HandleScanResultAsync through the delegate set in
 * the constructor, and HandleScanResultAsync calls LoginUserAsync. Failures turn into dialogs:
 * some offer a retry and some cancel the scan. An unknown or unreachable environment clears the
 * stored URLs and restarts environment selection. The shared Config.Current state is read
 * throughout and reset on those failures.
 */
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;

namespace CALDATO.Xamarin.Protocols.Services {

    /// <summary>
    /// A scanner service limited to QR codes, whose scan results go to the private handler below.
    /// </summary>
    public class WebLoginService : CALDATO.Xamarin.Common.Services.CodeScannerService {

        #region polymorphic Page management (Page parameter supplied by superclass)

        /// <summary>
        /// Set once in the constructor. When null, a successful login pops back through the
        /// navigation stack. Otherwise a new instance of this type is pushed.
        /// </summary>
        private System.Type LoginResultPageType { get; }

        /// <summary>
        /// Chooses the scanner implementation from the platform: iOSFenmetroNative on iOS and
        /// ZebraCrossing on every other platform. It then defers to the constructor below.
        /// </summary>
        public WebLoginService(global::Xamarin.Forms.Page page, System.Type loginResultPageType = null)
            : this(
                global::Xamarin.Essentials.DeviceInfo.Platform == global::Xamarin.Essentials.DevicePlatform.iOS ?
                    CALDATO.Xamarin.Common.Services.ScannerImpl.iOSFenmetroNative :
                    CALDATO.Xamarin.Common.Services.ScannerImpl.ZebraCrossing,
                page, loginResultPageType) { }

        public WebLoginService(
            CALDATO.Xamarin.Common.Services.ScannerImpl scannerImpl, global::Xamarin.Forms.Page page, System.Type loginResultPageType = null
        ) : base(scannerImpl,
                new System.Collections.Generic.List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE },
                page, false
            )
        {
            // can be null -- if loginResult page is of a Pop navigation within this service
            LoginResultPageType = loginResultPageType;
            // Routes the base class's scan callback to this class's handler. Without this line a
            // scan would never reach the login logic.
            base.HandleScanResultAsync = HandleScanResultAsync;
        }

        #endregion
        #region overrides

        // result bound to HandleScanResultAsync in constructor...don't care
        private async System.Threading.Tasks.Task HandleScanResultAsync(ZXing.Result result) {

            var qrCode = result.Text;
            // A null text skips straight to the error log and scan cancel at the end of the
            // method.
            if (qrCode != null) {
                // Just for testing
                System.Console.WriteLine("Scanned Barcode: " + qrCode.Length + " characters");

                // Resolved here so the feedback call on the success path can run on the main
                // thread.
                var hapticFeedback = global::Xamarin.Forms.DependencyService.Get<CALDATO.Xamarin.Common.Services.IHapticFeedbackService>();

                try {
                    // Text that is not a JSON object throws here and lands in the general catch,
                    // which offers the "Invalid or expired code" retry.
                    var json = Newtonsoft.Json.Linq.JObject.Parse(qrCode);
                    // The code must have exactly two properties, "u" and "wn". An extra property,
                    // such as a third key, fails the shape check.
                    if (json.Count == 2 && json.ContainsKey("u") && json.ContainsKey("wn")) {

                        // The ?. guards mean a property holding JSON null gives a null string
                        // rather than throwing.
                        var configUrl = json["u"]?.Value<string>();
                        var nonce = json["wn"]?.Value<string>();

                        // Check if the config url, which is retrieved from a journey page, is the
                        // currently active environment.   If it is different from the currently
                        // selected environment the context in all places except the configUrl call
                        // will be invalid.   We gotta do all this because we are stupidly double
                        // configuring and we need to catch ourselves and we need to report the
                        // environment the user was on when they fetched the QR code and then what
                        // the current environment is when the user scanned the QR code.
                        var configInstance = CALDATO.Xamarin.Protocols.Services.Config.GetConfigInstanceFromUrl(configUrl);

                        // A null instance means the scanned URL matches no known environment
                        // configuration.
                        if (configInstance == null) {

                            // Know that we are using an invalid environment

                            _ = await ReportScanErrorAndCancelScanAsync(
                                $"Scan Error",
                                $"An attempt was made to log in using an endpoint which is not currently valid.  " +
                                $"You will be asked to choose an environment again.",
                                $"Ok"
                            );
                            // The dialog is shown first. Then the URLs are cleared, the
                            // configuration flow is restarted at SelectEnvironment, and the
                            // instance change is announced.
                            Config.Current.ClearUrls();
                            await Config.Flow.ConfigureAsync(CALDATO.Xamarin.Protocols.Services.ConfigFlowState.SelectEnvironment);
                            CALDATO.Xamarin.Protocols.Services.Config.OnChange(CALDATO.Xamarin.Protocols.Services.ConfigChangeType.Instance);

                        }
                        else if (CALDATO.Xamarin.Protocols.Services.Config.Current.ConfigUrl == configInstance.ConfigUrl) {
                            // Haptic feedback touches the UI, so it is marshalled to the main
                            // thread.
                            await global::Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                                await hapticFeedback.ScanSuccessFeedbackAsync();

                            });

                            // Uses the legal entity of the instance resolved from the QR code.
                            // That instance has the same ConfigUrl as the current one.
                            // LoginUserAsync throws if the mutation returns errors.
                            await LoginUserAsync(nonce, configInstance.Partition.LegalEntity.Id);

                            // Go to the post-result page
                            if (LoginResultPageType != null) {
                                // Requires the type to have a public parameterless constructor and
                                // to be a Page.
                                var page = (global::Xamarin.Forms.Page)System.Activator.CreateInstance(LoginResultPageType);
                                await global::Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                                    await CALDATO.Xamarin.Common.Utils.NavigationUtils.PushAsync(Page.Navigation, page, true, Modal);
                                });
                            } else {
                                // With no result page given, the scanner page is popped using the
                                // base class's Modal setting.
                                await global::Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                                    return await CALDATO.Xamarin.Common.Utils.NavigationUtils.PopAsync(Page.Navigation, true, Modal);
                                });
                            }

                        } else {
                            // The code belongs to a known environment other than the active one.
                            // Both instance names go into the message, and the user may retry.
                            _ = await ReportScanErrorAndHandleResponse($"Scan Error",

                                $"An attempt was made to log in to the " + configInstance.InstanceName + " site using a " +

                                CALDATO.Xamarin.Protocols.Services.Config.Current.InstanceName + " configuration.  Either use the " +
                                $"correct site or update your configuration.  " +
                                $"Do you want to try again?",

                                $"Try Again", $"Cancel"
                            );
                        }
                    } else {
                        // Covers valid JSON with the wrong keys or the wrong number of properties.
                        _ = await ReportScanErrorAndHandleResponse($"Scan Error",
                            "Invalid code.  Do you want to try again?", $"Try Again", $"Cancel"
                        );
                    }

                } catch (System.InvalidOperationException ioe) when (ioe.Message.Contains("GraphQL error on LoginUser")) {

                    // The filter matches the message LoginUserAsync throws when the mutation
                    // returns GraphQL errors.
                    _ = await ReportScanErrorAndHandleResponse($"Scan Error",
                        "Invalid or expired code.  If you believe this may be in error, refresh the login page before " +
                        "retrying.  Do you want to try again?", $"Try Again", $"Cancel"
                    );

                } catch (GraphQL.Client.Http.GraphQLHttpRequestException e)
                    when (e.Message.StartsWith("The HTTP request failed with status code NotFound", System.StringComparison.OrdinalIgnoreCase)
                ) {

                    // A NotFound HTTP status is treated like an unknown environment: the URLs are
                    // cleared and environment selection starts again.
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
                    
                    // Any other failure, including JSON parse errors, is logged with the session
                    // management URL before the retry prompt.
                    _logging.LogException(ex, true, $"{GetType().Name}.HandleScanResultAsync {ex.Message}",

                        ex.ExDict(Config.Current.SessionManagementUrl, "See LoginUserAsync Method")
                    );

                    _ = await ReportScanErrorAndHandleResponse($"Scan Error",
                        "Invalid or expired code.  Do you want to try again?", $"Try Again", $"Cancel"
                    );
                }

            } else {
                // The scan is cancelled and no dialog is shown.
                _logging.LogEvent(CALDATO.Xamarin.Common.Services.AppLogLevel.Error,
                    $"{GetType().Name}.HandleScanResultAsync QR-code was null ... should be impossible"
                );
                await CancelScanAsync();

            }
        }

        #endregion
        /// <summary>
        /// Sends the loginUser mutation to the session management URL. It returns normally on
        /// success and throws InvalidOperationException when the response has errors.
        /// </summary>
        private async System.Threading.Tasks.Task LoginUserAsync(string nonce, string legalEntityId) {

            string mutation;
            object variables;

            var location = global::Xamarin.Forms.DependencyService.Get<CALDATO.Xamarin.Common.Services.IGeoLocationService>().CurrentLocation;
            // The richer mutation needs both API version 1.1 or higher and a known location. For
            // example, version 1.0 with a location, or 1.2 without one, both fall to the else
            // branch.
            if (Config.Current.GraphQLApiVersion >= 1.1m && location != null) {
                mutation = "mutation webLogin($nonce: String! $legalEntityId: String! $deviceId: String! $latitude:Decimal! $longitude:Decimal!) {" +
                            @"loginUser(
                                    nonce:$nonce
                                    legalEntityId:$legalEntityId
                                    deviceId:$deviceId
                                    latitude:$latitude
                                    longitude:$longitude
                                )
                                {
                                    legalEntity{key id(scope:LOCAL) name}
                                    partition{key id(scope:LOCAL)}
                                }
                            }";
                // The property names of this anonymous object must match the $-variables declared
                // in the mutation above.
                variables = new {
                    nonce,
                    legalEntityId,
                    deviceId = Config.Current.DeviceId.CachedValue,
                    latitude = location.Latitude,
                    longitude = location.Longitude
                };
            } else {
                // Here deviceId is declared as an optional String, while the branch above declares
                // it String!.
                mutation = "mutation webLogin($nonce: String! $legalEntityId: String! $deviceId: String) {" +
                    @"loginUser(
                                nonce:$nonce
                                legalEntityId:$legalEntityId
                                deviceId:$deviceId
                            )
                            {
                                legalEntity{key id(scope:LOCAL) name}
                                partition{key id(scope:LOCAL)}
                            }
                        }";
                variables = new {
                    nonce, legalEntityId,
                    deviceId = Config.Current.DeviceId.CachedValue
                };
            }

            // The result is typed as dynamic, so the member accesses on Data below are resolved at
            // runtime.
            var response = await CALDATO.Xamarin.Common.Utils.GraphQLUtil.SendMutationAsync<dynamic>(
                    Config.Current.SessionManagementUrl,
                    mutation, variables
                );
            if (!response.HasErrors()) {
                System.Console.WriteLine($"Login Session Id = {response.Data.loginUser.sessionId}");

            }
            else {
                _logging.LogEvent(CALDATO.Xamarin.Common.Services.AppLogLevel.Error, $"GraphQL error on LoginUser call.",
                    response.ErrorDict(Config.Current.SessionManagementUrl, mutation)
                );
                // This message contains "GraphQL error on LoginUser", so the caller's first catch
                // filter picks it up.
                throw new System.InvalidOperationException("GraphQL error on LoginUser call.");
            }
        }
    }
}
