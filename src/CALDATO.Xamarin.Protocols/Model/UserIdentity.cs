/*
 * Fetches and updates a user identity through the user profile GraphQL endpoint, authorized with
 * the device JWT. GetByDeviceDomainAsync deserializes the aliased "model" field into this class
 * and returns null on any GraphQL error. AddEvidenceAsync sends a mutation and throws on errors.
 * Both use Services.Config.Current, so a current config must exist before either is called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GraphQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _UserIdentity
    {
        public string Id { get; set; }
        public string GivenName { get; set; }
        public string SurName { get; set; }
        public string MiddleName { get; set; }
        public string PreferredName { get; set; }
        public string Email { get; set; }
        public string SmsPhoneNumber { get; set; }
        public _DeviceDomain DeviceDomain { get; set; }
        public List<_UserIdentityEvidence> Evidences { get; set; } = new List<_UserIdentityEvidence>();

        // Get UserIdentity by Device Domain
        public async static Task<_UserIdentity> GetByDeviceDomainAsync(string id)
        {
            // A null id returns null before any request is sent.
            if (id == null) return null;

            var configInstance = Services.Config.Current;

            var variables = new JObject() { ["id"] = id };

            // The query aliases its root field as "model" so it lands in ResponseModel.Data.Model.
            // The selected names map onto this class's properties and onto _UserIdentityEvidence.
            var graphQlDeviceResponse = await Services.Config.Current.SendQueryAsync<CALDATO.Xamarin.Common.Utils.ResponseModel<_UserIdentity>>(configInstance.UserProfileUrl, Services.Jwt.Device, @"query UserIdentity($id: String!){model:userIdentityByDeviceDomain(deviceDomainId:$id){id(scope:LOCAL) givenName surName middleName preferredName email smsPhoneNumber deviceDomainId evidences{type subType deviceEvidenceId cachedValue captureTime}}}", variables);
            // GraphQL errors are turned into a null result here and are not thrown. Transport
            // exceptions from SendQueryAsync are not caught.
            return graphQlDeviceResponse.HasErrors() ? null : graphQlDeviceResponse.Data.Model;
        }

        // AddEvidence
        public async static Task AddEvidenceAsync(string userIdentityId, _UserIdentityEvidence evidence)
        {
            // The anonymous type's member names, id and evidence, must match the mutation's $id
            // and $evidence variables.
            var vars = new { id = userIdentityId, evidence };
            var command = @"mutation AddEvidence($id:String! $evidence:UserIdentityEvidenceInput!){userIdentityAddEvidence(id:$id evidence:$evidence){id event}}";
            var response = await Services.Config.Current.SendMutationAsync(Services.Config.Current.UserProfileUrl, Services.Jwt.Device, command, vars);
            // Only the first error message is carried in the exception. Any further errors are
            // dropped.
            if (response.Errors != null) throw new InvalidOperationException(response.FirstErrorMessage());
        }
    }
}
