/*
 * Holds a registration result with four settable properties: an email-exists flag, an email
 * challenge nonce, a device id and a device key.
 */
using GraphQL;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Essentials;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class RegisterResponse
    {
        public bool EmailExists { get; set; }
        public string EmailChallengeNonce { get; set; }
        public string DeviceId { get; set; }
        public string DeviceKey { get; set; }
    }
}
