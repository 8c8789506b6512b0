using System;
using System.Threading.Tasks;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services
{
    /// <summary>
    /// Gives the value of an evidence entry for a property: the property as JSON.
    /// </summary>
    public class JsonEvidenceInterpreterService
    {
        public string GetEvidenceEntryValue(EvidenceProperty property) => JsonConvert.SerializeObject(property);
    }

    /// <summary>
    /// Captures an html static doc signature: the user agrees to the document and names
    /// himself as its name requirement says.  Returns the captured JSON, or null when declined.
    /// </summary>
    public static class EvidenceCapture
    {
        public static async Task<string> CaptureDataAsync(Page page, EvidenceSetConfig evidenceSetConfig, string json)
        {
            var property = JObject.Parse(json);
            var docHash = property["docHash"]?.Value<string>();
            var nameRequirement = property["nameRequirement"]?.Value<string>() ?? "NONE";
            var minimumNameLength = property["minimumNameLength"]?.Value<int?>() ?? 2;

            var agreed = await page.DisplayAlert(evidenceSetConfig.Label ?? evidenceSetConfig.EvidenceSet.Name,
                $"{property["label"]} (document {docHash}).  Do you agree?", "Agree", "Decline");
            if (!agreed)
                return null;

            string name = null;
            while (!"NONE".Equals(nameRequirement, StringComparison.OrdinalIgnoreCase))
            {
                name = await page.DisplayPromptAsync("Name", $"Enter your name, at least {minimumNameLength} characters.", "OK", "Cancel");
                if (name == null)
                    return null;
                name = name.Trim();
                if (name.Length >= minimumNameLength || (name.Length == 0 && "OPTIONAL".Equals(nameRequirement, StringComparison.OrdinalIgnoreCase)))
                    break;
            }

            return new JObject
            {
                ["DocHash"] = docHash,
                ["Name"] = name,
                ["CertaintyComponents"] = property["certaintyComponents"]
            }.ToString(Formatting.None);
        }
    }
}
