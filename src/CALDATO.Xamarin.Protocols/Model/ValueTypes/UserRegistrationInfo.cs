/*
 * Holds the names, email and SMS number gathered during user registration. It also declares three
 * modal data pages over this data, typed with either a bool or a RegistrationResult.
 */
using CALDATO.Xamarin.Common.Xamarin;
using Newtonsoft.Json;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class UserRegistrationInfo
    {
        public string GivenName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public string MiddleName { get; set; }
        public string PreferredName { get; set; }
        public string Email { get; set; } = "";
        public string SmsPhoneNumber { get; set; }

        /// <summary>
        /// True only when an email is set and every name field is still at its default: empty for
        /// given and family names, null for middle and preferred names.
        /// </summary>
        [JsonIgnore]
        public bool OnlyHasEmailAndMaybePhone => Email != "" && GivenName == "" && FamilyName == "" && MiddleName is null && PreferredName is null;
    }

    public class ProcessModalNewUserRegistrationInfoPage : ProcessModalDataPage<UserRegistrationInfo, bool>
    {
    }

    public class ProcessModalExistingUserRegistrationInfoPage : ProcessModalDataPage<UserRegistrationInfo, bool>
    {
    }

    public class ProcessModalUserRegistrationInfoPage : ProcessModalDataPage<UserRegistrationInfo, Services.RegistrationResult>
    {
    }
}
