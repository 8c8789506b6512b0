/*
 * Adds to ConfigInstance the GraphQL calls that load the instance's service URLs and version
 * limits, find the owner device of the registered device's domain, and unregister a device of that
 * domain. QueryInstanceUrlsAsync fills DeviceManagerUrl, the endpoint both other calls send to.
 * Once the version is accepted, it goes on to the wallet items, the app status and the
 * registration check. Each call fails in its own way: the URL query alerts the sender page if one
 * is given and returns null; the owner query leaves Owner null on GraphQL errors but lets
 * exceptions through; the unregister mutation throws.
 */
using System;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.GraphQLClientTypes;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using GraphQL;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services
{
    /// <summary>
    /// The owner device of the registered device's domain.
    /// </summary>
    public class DeviceOwner
    {
        /// <summary>
        /// Filled by Newtonsoft from the query's deviceId and deviceDescription fields, whose
        /// camel-case names it matches case-insensitively by default.
        /// </summary>
        public string DeviceId { get; set; }
        public string DeviceDescription { get; set; }
    }

    public partial class ConfigInstance
    {
        /// <summary>
        /// The owner device of the device domain, as last queried.
        /// </summary>
        public DeviceOwner Owner { get; private set; }

        /// <summary>
        /// The description of the registered device.
        /// </summary>
        public string DeviceDescription => RegisteredDevice == null ? null : $"{RegisteredDevice.ModelName} {RegisteredDevice.Name}";

        /// <summary>
        /// Queries the service urls, the api version and the minimum app version from the config url,
        /// then ensures the device app and the registration of this device.  Returns null when the
        /// service fails or when this app version is not acceptable.
        /// </summary>
        public async Task<ConfigInstance> QueryInstanceUrlsAsync(Page sender, Page invokedFromConfigFlow)
        {
            // The alias model is what ResponseModel reads. The fields land in a JObject, so a
            // missing field reads as null below instead of failing deserialization.
            const string query = @"query InstanceUrls{model:instanceUrls{eventStoreUrl userProfileUrl deviceManagerUrl organizationUrl evidenceUrl documentStoreUrl sessionManagementUrl webPurchaseUrl graphQLApiVersion minRequiredVersion versionErrorMsg}}";
            // Starts null so that an exception in the send falls into the same failure branch as
            // an error response.
            GraphQLResponse<ResponseModel<JObject>> response = null;
            try
            {
                response = await SendQueryAsync<ResponseModel<JObject>>(ConfigUrl, Jwt.Standard, query, null, Timeouts.QueryInstanceUrlsTimeout);
            }
            catch (Exception e)
            {
                // Logged with the config URL and the query, then swallowed.
                _logging.LogException(e, true, $"{GetType().Name}.{nameof(QueryInstanceUrlsAsync)} {e.Message}", e.ExDict(ConfigUrl, query));
            }

            // No response, GraphQL errors, or a null model all count as an unavailable service.
            if (response == null || response.HasErrors() || response.Data?.Model == null)
            {
                // With a null sender the failure is silent and the caller sees only null.
                if (sender != null)
                    await sender.DisplayAlertOnMainThreadAsync("Service Error", $"The {InstanceName} service is not available.  Please try again later or choose a different instance.", "Ok");
                return null;
            }

            var urls = response.Data.Model;
            EventStoreUrl = MakeUrlString(urls["eventStoreUrl"]?.Value<string>());
            UserProfileUrl = MakeUrlString(urls["userProfileUrl"]?.Value<string>());
            DeviceManagerUrl = MakeUrlString(urls["deviceManagerUrl"]?.Value<string>());
            OrganizationUrl = MakeUrlString(urls["organizationUrl"]?.Value<string>());
            EvidenceUrl = MakeUrlString(urls["evidenceUrl"]?.Value<string>());
            DocumentStoreUrl = MakeUrlString(urls["documentStoreUrl"]?.Value<string>());
            SessionManagementUrl = MakeUrlString(urls["sessionManagementUrl"]?.Value<string>());
            WebPurchaseUrl = MakeUrlString(urls["webPurchaseUrl"]?.Value<string>());
            GraphQLApiVersion = urls["graphQLApiVersion"]?.Value<decimal?>() ?? 1;
            MinRequiredVersion = urls["minRequiredVersion"]?.Value<string>() ?? MinRequiredVersionDefault;
            VersionErrorMsg = urls["versionErrorMsg"]?.Value<string>() ?? VersionUpgradeNeededDefault;

            // The URL and version properties above stay set even when this rejects the version and
            // returns null.
            if (!IsAcceptableVersion)
            {
                if (sender != null)
                    await AlertBadVersion(sender);
                return null;
            }

            await LoadWalletItemsAsync();
            AppStatus = await EnsureAppStatusAsync();

            // Any non-null invokedFromConfigFlow only picks the reason text; the page itself is
            // not used here.
            if (IsRegistered)
                await UpdateDeviceInfoAsync();
            else
                await EnsureUnregisteredAsync(invokedFromConfigFlow != null ? "Not registered at configuration" : "Not registered at start");

            return this;
        }

        /// <summary>
        /// Loads the registered device and its user identity, then the owner device of the device's domain.
        /// </summary>
        public async Task QueryOwnerCredentialsAsync(Page sender)
        {
            // A null sender, or one without IWaitIndicator, gets no busy marking.
            IWaitIndicator wait = sender as IWaitIndicator;
            if (wait != null)
                await wait.WaitIndicator.PushAsync($"{nameof(ConfigInstance)}.{nameof(QueryOwnerCredentialsAsync)}", true);

            // The finally pops under the same name even when a load or the query throws, so each
            // push is matched by a pop.
            try
            {
                // Cleared first, so an early return, an error response or a thrown exception
                // leaves Owner null rather than an earlier owner.
                Owner = null;
                await GetDeviceAsync();
                await GetUserIdentityAsync();

                if (RegisteredDevice?.DeviceDomain?.Id == null)
                    return;

                const string query = @"query Owner($id:String!){model:deviceDomainOwner(deviceDomainId:$id){deviceId deviceDescription}}";
                // Unlike the URL query, exceptions from this send are not caught; they reach the
                // caller after the busy mark is popped.
                var response = await SendQueryAsync<ResponseModel<DeviceOwner>>(DeviceManagerUrl, Jwt.Device, query, new { id = RegisteredDevice.DeviceDomain.Id });
                if (!response.HasErrors())
                    Owner = response.Data.Model;
            }
            finally
            {
                if (wait != null)
                    await wait.WaitIndicator.PopAsync($"{nameof(ConfigInstance)}.{nameof(QueryOwnerCredentialsAsync)}");
            }
        }

        /// <summary>
        /// Unregisters a device of the domain.  Unregistering another device makes this one the owner.
        /// </summary>
        public async Task OwnerUnregisterDeviceAsync(string deviceId, string byDeviceId)
        {
            const string command = @"mutation OwnerUnregisterDevice($deviceId:String! $byDeviceId:String!){value:ownerUnregisterDevice(deviceId:$deviceId byDeviceId:$byDeviceId)}";
            var response = await SendMutationAsync<ResponseStruct<bool>>(DeviceManagerUrl, Jwt.Device, command, new { deviceId, byDeviceId });
            // GraphQL errors become an InvalidOperationException with the first error's message;
            // exceptions from the send itself pass through.
            if (response.HasErrors())
                throw new InvalidOperationException(response.FirstErrorMessage());
        }
    }
}
