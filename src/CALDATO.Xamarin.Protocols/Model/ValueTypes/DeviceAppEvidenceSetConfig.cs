/*
 * Loads the device app evidence set configuration from the evidence GraphQL endpoint and
 * deserializes it into this class. LoadAsync builds the query text, sends it with the standard
 * JWT, and handles failures in three ways. An HTTP request exception is logged and gives null. Any
 * other exception is logged and rethrown. GraphQL errors are logged as critical and give null. A
 * non-null result is added to the evidence set cache before it is returned.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class DeviceAppEvidenceSetConfig
    {
        /// <summary>
        /// Both JSON names match the queryTime and deviceAppEvidenceSet fields selected in
        /// LoadAsync, which FromJson relies on.
        /// </summary>
        [JsonProperty("queryTime")]
        public DateTime QueryTime { get; set; }

        [JsonProperty("deviceAppEvidenceSet")]
        public DeviceAppEvidenceSet DeviceAppEvidenceSet { get; set; }

        // From Json
        public static DeviceAppEvidenceSetConfig FromJson(string json) => JsonConvert.DeserializeObject<DeviceAppEvidenceSetConfig>(json, Converter.Settings);

        // Load from GraphQL
        static public async Task<DeviceAppEvidenceSetConfig> LoadAsync(string partitionId, string deviceAppId, string legalEntityId)
        {
            // Query 
            var query = @"query Buttons{model: deviceAppEvidenceSetConfig(partitionId:""" + partitionId + @""" deviceAppId:""" + deviceAppId + @""" legalEntityId:" + StringUtils.QuotedOrNull(legalEntityId) + @"){queryTime deviceAppEvidenceSet{id(scope:LOCAL) description evidenceSets {label displayGuide evidenceSet {id(scope:LOCAL) name description properties {label labelVisible required evidenceProperty {__typename id(scope:LOCAL) key label propertyType required ... on EvidencePropertyText{placeholder multiline} ... on EvidencePropertyPickList{headerText values multiSelect} ... on EvidencePropertyPhoto{resolution compression} ... on EvidencePropertyBarCode{formats reader topText bottomText height width} ... on EvidencePropertySignature{imageFormat crop strokeWidth padding nameRequirement placeholder} ... on EvidencePropertyHtmlStaticDocSignature{docHash androidBodyStyle iosBodyStyle wetSignature nameRequirement minimumNameLength androidAcceptanceHtml androidInitialScale iosAcceptanceHtml}}}}}}}}";

            // Load Now
            GraphQL.GraphQLResponse<ResponseModel<dynamic>> graphQlDeviceResponse;
            try
            {
                // The query is sent with no variables, since everything is already inlined.
                graphQlDeviceResponse = await Services.Config.Current.SendQueryAsync<ResponseModel<dynamic>>(Services.Config.Current.EvidenceUrl, Services.Jwt.Standard, query, default(object));
            }
            catch (GraphQL.Client.Http.GraphQLHttpRequestException ex) // Don't worry about these, just write a log event and continue with default evidence set
            {
                (DependencyService.Get<ILogging>()).LogEvent(AppLogLevel.Error, "DeviceAppEvidenceSetConfig.LoadDeviceAppEvidenceSetAsync " + ex.Message);
                // Returning null lets the caller go on without an evidence set, and LegalEntity
                // stores that null.
                return null;
            }
            catch (Exception ex)
            {
                (DependencyService.Get<ILogging>()).LogException(ex, true, "DeviceAppEvidenceSetConfig.LoadDeviceAppEvidenceSetAsync", ex.ExDict(Services.Config.Current.EvidenceUrl, query));
                // The exception is rethrown after logging, so it reaches the caller, where
                // LegalEntity's finally still pops the wait indicator.
                throw;
            }
            
            // A response with errors is logged at Critical with the URL and query, and gives null
            // rather than an exception.
            if (graphQlDeviceResponse.Errors != null)
            {
                // Log the errors and return nothing
                (DependencyService.Get<ILogging>()).LogEvent(AppLogLevel.Critical, "DeviceAppEvidenceSetConfig.LoadDeviceAppEvidenceSetAsync " + graphQlDeviceResponse.FirstErrorMessage(), graphQlDeviceResponse.ErrorDict(Services.Config.Current.EvidenceUrl, query));
                return null;
            }

            if (graphQlDeviceResponse.Data.Model == null) return null;
            // Model is dynamic, so ToString produces JSON text that FromJson then reads into the
            // typed class.
            string json = graphQlDeviceResponse.Data.Model.ToString();
            var devicesAppEvidenceSetConfig = FromJson(json);
            // A config whose set is null is still returned but is not cached.
            if (devicesAppEvidenceSetConfig?.DeviceAppEvidenceSet != null)
            {
                // Add to cache
                var evidenceSetCache = DependencyService.Get<Protocols.Services.IEvidenceSetCache>();
                evidenceSetCache.Add(devicesAppEvidenceSetConfig);
            }
            return devicesAppEvidenceSetConfig;
        }
    }
}
