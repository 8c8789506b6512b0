/*
 * Completes device registration by confirming an emailed six-digit code. It prompts the user,
 * sends the code with the challenge nonce as a GraphQL mutation to the device manager, and stores
 * the returned device id and key in the current config. It returns true only after that store
 * succeeds and a DeviceRegistration change has been raised. Cancel, a server error or an
 * inconsistent reply returns false, with an alert where applicable. Only an entry of the wrong
 * length re-prompts.
 */
using System;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Model;
using GraphQL;
using Newtonsoft.Json;
using Xamarin.Forms;
using Console = System.Console;

namespace CALDATO.Xamarin.Protocols.Services
{
    public static class EmailChallenge {
        public static async Task<bool> ProcessEmailChallengeAsync(Page page, IBusy waitIndicator, string emailAddress, string emailChallengeNonce) {
            while (true) {
                //prompt for code
                string challengeResponse = null;
                // The prompt runs on the UI thread, and its answer is captured through the closure
                // variable.
                await Device.InvokeOnMainThreadAsync(async () => { challengeResponse = await page.DisplayPromptAsync("Email Code", $"Enter the six digit code sent to {emailAddress} to continue registration.", "OK", "Cancel", "6 digits", maxLength: 6, Keyboard.Numeric, ""); } );


                // Cancel and an empty entry both return false without any alert.
                if (String.IsNullOrEmpty(challengeResponse)) return false;

                if (challengeResponse.Length != 6)
                {
                    //bad input, retry
                    continue;
                }

                GraphQLResponse<ResponseModel<RegisterResponse>> graphQlRegisterResponse = null;
                await waitIndicator.PushAsync(nameof(EmailChallenge) + "." + nameof(ProcessEmailChallengeAsync));
                try {
                    // JsonConvert.ToString turns each value into a quoted, escaped literal, so a
                    // quote or backslash in either value stays inside its GraphQL string argument.
                    var command =
                        "mutation {" +
                        "model:challengeEmailResponse(emailChallengeNonce: " + JsonConvert.ToString(emailChallengeNonce) + " response:" + JsonConvert.ToString(challengeResponse) + ")" + "{emailExists emailChallengeNonce deviceId deviceKey}" +
                        "}";
                    graphQlRegisterResponse = await GraphQLUtil.SendMutationAsync<ResponseModel<RegisterResponse>>(Config.Current.DeviceManagerUrl, command);
                } finally {
                    // Popping in finally keeps the busy indicator balanced when the request
                    // throws; the exception still reaches the caller.
                    await waitIndicator.PopAsync(nameof(EmailChallenge) + "." + nameof(ProcessEmailChallengeAsync));
                }

                if (graphQlRegisterResponse.HasErrors()) {
                    // Errors are told apart only by substrings of the first error message. A wrong
                    // code is not retried here; it ends the flow, so the user must start
                    // registration again.
                    if (graphQlRegisterResponse.FirstErrorMessage().Contains("Invalid challenge response code")) {
                        await page.DisplayAlert("Email challenge Error", "Invalid Code.  To continue, repeat the process by selecting \"Register\".", "ok");
                        return false;
                    } else if (graphQlRegisterResponse.FirstErrorMessage().Contains("Invalid (or expired) nonce")) {
                        await page.DisplayAlert("Email challenge Error", "Code is no longer valid.  To continue, repeat the process by selecting \"Register\".", "ok");
                        return false;
                    } else {
                        Console.WriteLine("EmailChallenge error: " + graphQlRegisterResponse.FirstErrorMessage());
                        await page.DisplayAlert("EmailChallenge Error", graphQlRegisterResponse.FirstErrorMessage(), "ok");
                        return false;
                    }
                }

                var response = graphQlRegisterResponse.Data.Model;
                // A completed challenge should return no further nonce, so a non-null one is
                // reported as a calling sequence error.
                if (response.EmailChallengeNonce != null) {
                    Console.WriteLine($"EmailChallenge calling sequence error:  EmailChallengeNonce not null");
                    await page.DisplayAlert($"Calling Sequence Error", "EmailChallengeNonce not null", "ok");
                    return false;
                }

                //register the new device
                if (string.IsNullOrEmpty(response.DeviceId) || string.IsNullOrEmpty(response.DeviceKey)) {
                    await page.DisplayAlert($"Registration Error", "DeviceId or DevicePublicKey was null", "ok");
                    return false;
                }

                // With no pending signing key, the wallet items come from the service reply.
                // Otherwise the returned key must equal the pending key before the pending items
                // are adopted.
                if (string.IsNullOrEmpty(Config.Current.PendingPublicSigningKey)) {
                    await Config.Current.SetWalletItemsFromServiceAsync(response.DeviceId, response.DeviceKey);
                }
                else {
                    if (!Config.Current.PendingPublicSigningKey.Equals(response.DeviceKey)) {
                        await page.DisplayAlert("Registration Error", "Device PublicKey received did not match expected value", "ok");
                        return false;
                    }
                    await Config.Current.SetWalletItemsFromPendingAsync(response.DeviceId, response.DeviceKey);
                }
                await page.DisplayAlert("Registration Successful", "This device is now registered.", "ok");

                Config.OnChange(ConfigChangeType.DeviceRegistration);
                return true;
            }
        }

    }
}
