// Part of the backend replacement (stand-in for the CALDATO backend): its in-memory store, the tokens it
// accepts and issues, and the resolvers of the root fields that the client sends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using GraphQL;
using Microsoft.IdentityModel.Tokens;
using Obj = System.Collections.Generic.Dictionary<string, object>;

namespace Server
{
    public class Store
    {
        // "service.field" → the token that field needs (none when missing)
        public static readonly Dictionary<string, string> Rules = new()
        {
            ["config.createApiToken"] = "ClientJwtCreate", ["config.instanceUrls"] = "standard",
            ["device-manager.ensureDeviceApp"] = "standard", ["device-manager.device"] = "device",
            ["device-manager.deviceDomainOwner"] = "device", ["device-manager.ownerUnregisterDevice"] = "device",
            ["event-store.partitions"] = "device",
            ["user-profile.userIdentityByDeviceDomain"] = "device", ["user-profile.userIdentityAddEvidence"] = "device",
            ["organization.legalEntitiesByPartition"] = "standard",
            ["evidence.deviceAppEvidenceSetConfig"] = "standard", ["evidence.evidenceSet"] = "standard",
            ["evidence.uploadDeviceEvidence"] = "device", ["document-store.storeBase64EncodedDocument"] = "standard",
            ["web-purchase.createClientApiToken"] = "ClientSecret", ["web-purchase.loginUser"] = "standard",
        };

        static readonly ConcurrentDictionary<string, string> emailCodes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The last e-mail challenge code "sent" to that address (by any server in this process).</summary>
        public static string LastEmailCode(string email) => emailCodes.TryGetValue(email ?? "", out var c) ? c : null;

        public string BaseUrl { get; set; }
        public string ConfigUrl => UrlOf("config");
        public string UrlOf(string service) => $"{BaseUrl}/{service}/graphql";

        public readonly Obj App;
        public readonly List<Obj> Partitions, LegalEntities, AppEvidenceSets;
        readonly List<Obj> evidence = new(), documents = new();
        readonly Dictionary<string, Obj> evidenceSets = new(), devices = new(), domains = new(), users = new(),
            challenges = new(), purchaseNonces = new(), sessions = new();
        readonly Dictionary<string, DateTime> webLoginNonces = new();
        readonly List<(string Nonce, IObserver<object> Observer)> observers = new();
        readonly object gate = new();
        readonly SymmetricSecurityKey serverKey = new(RandomNumberGenerator.GetBytes(32));

        public Store(string dataFile)
        {
            var data = (Obj)Conv(JsonDocument.Parse(File.ReadAllText(dataFile),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).RootElement);
            ToBase64Ids(data);
            App = (Obj)data["deviceApp"];
            Partitions = ((List<object>)data["partitions"]).Cast<Obj>().ToList();
            LegalEntities = ((List<object>)data["legalEntities"]).Cast<Obj>().ToList();
            AppEvidenceSets = ((List<object>)data["deviceAppEvidenceSets"]).Cast<Obj>().ToList();
            foreach (var le in LegalEntities) le["partitionId"] = PartitionByKey((string)le["partitionKey"])["id"];
            foreach (var set in AppEvidenceSets.SelectMany(s => (List<object>)s["evidenceSets"]).Cast<Obj>())
                evidenceSets[(string)((Obj)set["evidenceSet"])["id"]] = (Obj)set["evidenceSet"];
        }

        static object Conv(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Conv(p.Value)),
            JsonValueKind.Array => e.EnumerateArray().Select(Conv).ToList(),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt32(out var i) ? (object)i : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };

        static void ToBase64Ids(object o)
        {
            if (o is Obj d)
                foreach (var k in d.Keys.ToList())
                    if ((k == "id" || k.EndsWith("Id", StringComparison.Ordinal)) && d[k] is string s) d[k] = B64(s);
                    else ToBase64Ids(d[k]);
            else if (o is List<object> l) l.ForEach(ToBase64Ids);
        }

        /// <summary>The client's IdUtils.ToBase64Id: a GUID → url-safe base64 of its bytes; anything else as is.</summary>
        public static string B64(string id) => id != null && Guid.TryParse(id, out var g)
            ? Convert.ToBase64String(g.ToByteArray()).Replace('/', '_').Replace('+', '-').TrimEnd('=') : id;
        static string NewId() => B64(Guid.NewGuid().ToString());
        static ExecutionError Err(string message) => new(message);
        static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
        static string ModulusHash(string xmlKey) =>
            Hex(SHA256.HashData(Encoding.UTF8.GetBytes(XElement.Parse(xmlKey).Element("Modulus").Value)));
        static RSA Rsa(string xmlKey) { var rsa = RSA.Create(); rsa.FromXmlString(xmlKey); return rsa; }

        Obj PartitionByKey(string key) => Partitions.First(p => key.Equals((string)p["key"], StringComparison.OrdinalIgnoreCase));
        Obj PartitionById(string id) => Partitions.FirstOrDefault(p => B64(id) == (string)p["id"]) ?? throw Err($"Unknown partition {id}");
        Obj DeviceById(string id) { lock (gate) return id != null && devices.TryGetValue(B64(id), out var d) ? d : null; }
        Obj UserByEmail(string email) => users.Values.FirstOrDefault(u => email.Equals((string)u["email"], StringComparison.OrdinalIgnoreCase));
        static bool Enabled(Obj device) => "Enabled".Equals(device?["status"]);

        string Decrypt(string base64)
        {
            try { using var rsa = Rsa((string)App["encryptionPrivateKey"]); return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(base64), RSAEncryptionPadding.OaepSHA1)); }
            catch (Exception) { throw Err("Unable to decrypt a value encrypted with the app's public key"); }
        }

        // ---- tokens ----

        /// <summary>A token issued by this server (HS256 with its own key), sct = kind.</summary>
        public string Issue(string kind, int ttlSeconds) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("CALDATO",
            claims: new[] { new Claim("sct", kind) }, expires: DateTime.UtcNow.AddSeconds(ttlSeconds),
            signingCredentials: new SigningCredentials(serverKey, SecurityAlgorithms.HmacSha256)));

        /// <summary>The bearer's principal when it is the token that rule asks for, else null.</summary>
        public ClaimsPrincipal Authenticate(string rule, string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
            var p = new TokenValidationParameters { ValidateAudience = false, ClockSkew = TimeSpan.FromMinutes(1), AuthenticationType = "jwt" };
            string sct = rule;
            switch (rule)
            {
                case "ClientJwtCreate" or "ClientSecret":
                    var secret = (string)App[rule == "ClientJwtCreate" ? "clientJwtCreateSigningSecret" : "clientJwtWebPurchaseCreateSigningSecret"];
                    (p.ValidIssuer, p.IssuerSigningKey, p.ValidAlgorithms) = ("MobileDeviceApp", new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), new[] { "HS256" });
                    break;
                case "standard" or "webPurchaseClient":
                    (p.ValidIssuer, p.IssuerSigningKey, p.ValidAlgorithms) = ("CALDATO", serverKey, new[] { "HS256" });
                    break;
                case "device":
                    sct = "device";
                    string deviceId;
                    try { deviceId = handler.ReadJwtToken(token).Claims.FirstOrDefault(c => c.Type == "deviceId")?.Value; }
                    catch (Exception) { return null; }
                    if (DeviceById(deviceId) is not Obj device) return null;
                    (p.ValidIssuer, p.IssuerSigningKey, p.ValidAlgorithms) = ("MobileDeviceApp", new RsaSecurityKey(Rsa((string)device["publicKey"])), new[] { "RS256" });
                    break;
            }
            try
            {
                var principal = handler.ValidateToken(token, p, out _);
                return principal.FindFirst("sct")?.Value == sct ? principal : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>For tests: the device evidence and the documents stored so far.</summary>
        public List<Obj> StoredEvidence() { lock (gate) return evidence.ToList(); }
        public List<Obj> StoredDocuments() { lock (gate) return documents.ToList(); }

        static string Caller(IResolveFieldContext c) => B64(c.User?.FindFirst("deviceId")?.Value);

        Obj CallerDomain(IResolveFieldContext c) => (Obj)(DeviceById(Caller(c)) ?? throw Err("Unknown calling device"))["deviceDomain"];

        // ---- the web pages' QR codes ----

        public string WebLoginQr()
        {
            var nonce = Guid.NewGuid().ToString("N");
            lock (gate) webLoginNonces[nonce] = DateTime.UtcNow;
            return JsonSerializer.Serialize(new { u = ConfigUrl, wn = nonce });
        }

        public string WebPurchaseQr(string partitionKey, string merchant)
        {
            var partition = PartitionByKey(partitionKey);
            var merchantEntity = LegalEntities.FirstOrDefault(le => Equals(le["partitionId"], partition["id"]) && le["accountingEntityId"] != null &&
                (merchant.Equals((string)le["key"], StringComparison.OrdinalIgnoreCase) || merchant.Equals((string)le["name"], StringComparison.OrdinalIgnoreCase)));
            var nonce = Guid.NewGuid().ToString("N");
            lock (gate) purchaseNonces[nonce] = new Obj { ["partition"] = partition, ["merchantAccountingEntityId"] = merchantEntity?["accountingEntityId"] };
            return JsonSerializer.Serialize(new { nonce, merchant });
        }

        public IObservable<object> SessionEvents(string jwt, string nonce)
        {
            if (Authenticate("webPurchaseClient", jwt) == null) throw Err("Invalid jwt: a client token from createClientApiToken is required");
            lock (gate) if (!purchaseNonces.ContainsKey(nonce ?? "")) throw Err("Invalid (or expired) nonce");
            return new Feed(this, nonce);
        }

        sealed class Feed(Store s, string nonce) : IObservable<object>
        {
            public IDisposable Subscribe(IObserver<object> observer)
            {
                Obj last;
                lock (s.gate) { s.observers.Add((nonce, observer)); s.sessions.TryGetValue(nonce, out last); }
                if (last != null) observer.OnNext(last);
                return new Unsubscribe(() => { lock (s.gate) s.observers.Remove((nonce, observer)); });
            }
        }

        sealed class Unsubscribe(Action action) : IDisposable { public void Dispose() => action(); }

        // ---- registration ----

        static Obj Registered(bool emailExists, string nonce, string deviceId, string deviceKey) => new()
        { ["emailExists"] = emailExists, ["emailChallengeNonce"] = nonce, ["deviceId"] = deviceId, ["deviceKey"] = deviceKey };

        Obj Challenge(IResolveFieldContext c, string kind, string email, Obj userInfo)
        {
            var deviceInfo = new Obj(c.GetArgument<Obj>("deviceInfo"));
            deviceInfo["vendorId"] = Decrypt((string)deviceInfo["vendorId"]);
            var nonce = Guid.NewGuid().ToString("N");
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (gate)
                challenges[nonce] = new Obj
                {
                    ["kind"] = kind, ["email"] = email, ["userInfo"] = userInfo, ["deviceInfo"] = deviceInfo, ["code"] = code,
                    ["publicKey"] = c.GetArgument<string>("devicePublicKey"), ["expires"] = DateTime.UtcNow.AddMinutes(10),
                };
            // No e-mail goes out here: the code is only printed to the console and kept for the
            // /test/email-code GET, whereas the backend this stands in for mails it to the
            // address.
            emailCodes[email] = code;
            Console.WriteLine($"E-mail to {email}: your code is {code}");
            return Registered(kind == "existing", nonce, null, null);
        }

        Obj ChallengeResponse(string nonce, string response)
        {
            lock (gate)
            {
                if (!challenges.Remove(nonce ?? "", out var ch) || (DateTime)ch["expires"] < DateTime.UtcNow) throw Err("Invalid (or expired) nonce");
                if (!response.Equals(ch["code"])) throw Err("Invalid challenge response code");
                var email = (string)ch["email"];
                var user = UserByEmail(email);
                Obj domain;
                if (user == null)
                {
                    if ((string)ch["kind"] != "new") throw Err($"No user has the e-mail {email}");
                    var ui = (Obj)ch["userInfo"];
                    domain = new Obj { ["id"] = NewId(), ["status"] = "Enabled", ["statusReason"] = null, ["ownerDeviceId"] = null };
                    domains[(string)domain["id"]] = domain;
                    user = new Obj
                    {
                        ["id"] = NewId(), ["givenName"] = ui.GetValueOrDefault("givenName"), ["surName"] = ui.GetValueOrDefault("familyName"),
                        ["middleName"] = ui.GetValueOrDefault("middleName"), ["preferredName"] = ui.GetValueOrDefault("preferredName"),
                        ["email"] = email, ["smsPhoneNumber"] = ui.GetValueOrDefault("smsPhoneNumber"),
                        ["deviceDomainId"] = domain["id"], ["evidences"] = new List<object>(),
                    };
                    users[(string)user["id"]] = user;
                }
                else domain = domains[(string)user["deviceDomainId"]];

                string publicKey = (string)ch["publicKey"], deviceKey = publicKey;
                if (publicKey == null) { using var rsa = RSA.Create(2048); publicKey = rsa.ToXmlString(false); deviceKey = rsa.ToXmlString(true); }
                var info = (Obj)ch["deviceInfo"];
                var device = new Obj(info)
                {
                    ["id"] = NewId(), ["modelName"] = $"{info.GetValueOrDefault("manufacturer")} {info.GetValueOrDefault("model")}",
                    ["deviceDomain"] = domain, ["status"] = "Enabled", ["statusReason"] = null, ["publicKey"] = publicKey,
                };
                devices[(string)device["id"]] = device;
                if (!(domain["ownerDeviceId"] is string owner && Enabled(devices[owner]))) domain["ownerDeviceId"] = device["id"];
                Console.WriteLine($"Device {device["id"]} registered for {email} (domain {domain["id"]}, owner {domain["ownerDeviceId"]})");
                return Registered(true, null, (string)device["id"], deviceKey);
            }
        }

        // ---- root fields: "service.field" → resolver ----

        public Dictionary<string, Func<IResolveFieldContext, object>> Resolvers() => new()
        {
            ["config.createApiToken"] = c => Issue("standard", 3600),
            ["config.instanceUrls"] = c => new Obj
            {
                ["eventStoreUrl"] = UrlOf("event-store"), ["userProfileUrl"] = UrlOf("user-profile"),
                ["deviceManagerUrl"] = UrlOf("device-manager"), ["organizationUrl"] = UrlOf("organization"),
                ["evidenceUrl"] = UrlOf("evidence"), ["documentStoreUrl"] = UrlOf("document-store"),
                ["sessionManagementUrl"] = UrlOf("session-management"), ["webPurchaseUrl"] = UrlOf("web-purchase"),
                ["graphQLApiVersion"] = 1.1m, ["minRequiredVersion"] = "0.1",
                ["versionErrorMsg"] = "The app needs to be upgraded in order to continue. Please install the latest version.",
            },

            ["device-manager.ensureDeviceApp"] = c => new Obj
            {
                ["id"] = App["id"], ["configPartitionId"] = PartitionByKey((string)App["configPartitionKey"])["id"],
                ["status"] = c.GetArgument<string>("encryptionModulusHash") == ModulusHash((string)App["encryptionPrivateKey"]) &&
                             c.GetArgument<string>("signingModulusHash") == ModulusHash((string)App["signingPublicKey"]) ? "ENABLED" : "KEY_MISMATCH",
            },
            ["device-manager.registerNew"] = c =>
            {
                var userInfo = new Obj(c.GetArgument<Obj>("userInfo"));
                var email = Decrypt((string)userInfo["email"]);
                lock (gate) if (UserByEmail(email) != null) throw Err($"{email} is already registered: register this device as an existing user");
                userInfo["email"] = email;
                return Challenge(c, "new", email, userInfo);
            },
            ["device-manager.registerExisting"] = c =>
            {
                var email = Decrypt(c.GetArgument<string>("emailAddress"));
                lock (gate) if (UserByEmail(email) == null) return Registered(false, null, null, null);
                return Challenge(c, "existing", email, null);
            },
            ["device-manager.challengeEmailResponse"] = c => ChallengeResponse(c.GetArgument<string>("emailChallengeNonce"), c.GetArgument<string>("response")),
            ["device-manager.updateDevice"] = c =>
            {
                var info = c.GetArgument<Obj>("deviceInfo");
                var vendorId = Decrypt((string)info["vendorId"]);
                var device = DeviceById(c.GetArgument<string>("deviceId"));
                if (!Enabled(device)) return true; // unknown or unregistered: the app clears its wallet
                lock (gate)
                {
                    foreach (var (k, v) in info) if (k != "vendorId" && v != null) device[k] = v;
                    device["vendorId"] = vendorId;
                }
                return false;
            },
            ["device-manager.ensureUnregistered"] = c =>
            {
                var vendorId = Decrypt((string)c.GetArgument<Obj>("deviceInfo")["vendorId"]);
                Console.WriteLine($"App on vendor id {vendorId} holds no device ({c.GetArgument<string>("reason")})");
                return true;
            },
            ["device-manager.device"] = c =>
            {
                var device = DeviceById(c.GetArgument<string>("id")) ?? throw Err("Unknown device");
                return device["deviceDomain"] == CallerDomain(c) ? device : throw Err("The device is not in the caller's device domain");
            },
            ["device-manager.deviceDomainOwner"] = c =>
            {
                var domain = CallerDomain(c);
                if ((string)domain["id"] != B64(c.GetArgument<string>("deviceDomainId"))) throw Err("Not the caller's device domain");
                var owner = DeviceById(domain["ownerDeviceId"] as string);
                return owner == null ? null : new Obj { ["deviceId"] = owner["id"], ["deviceDescription"] = $"{owner["modelName"]} {owner["name"]}" };
            },
            ["device-manager.ownerUnregisterDevice"] = c =>
            {
                var by = DeviceById(c.GetArgument<string>("byDeviceId"));
                var target = DeviceById(c.GetArgument<string>("deviceId")) ?? throw Err("Unknown device");
                if (by == null || (string)by["id"] != Caller(c)) throw Err("byDeviceId must be the calling device");
                if (by["deviceDomain"] != target["deviceDomain"]) throw Err("The devices are not in one device domain");
                var domain = (Obj)by["deviceDomain"];
                lock (gate)
                {
                    target["status"] = "Unregistered";
                    target["statusReason"] = target == by ? "Unregistered by this device" : $"Unregistered by device {by["id"]}";
                    if (target != by) domain["ownerDeviceId"] = by["id"];
                    else if ((string)domain["ownerDeviceId"] == (string)by["id"]) domain["ownerDeviceId"] = null;
                }
                return true;
            },

            ["event-store.partitions"] = c => new Obj { ["items"] = Partitions },

            ["user-profile.userIdentityByDeviceDomain"] = c =>
            {
                var domain = CallerDomain(c);
                if ((string)domain["id"] != B64(c.GetArgument<string>("deviceDomainId"))) throw Err("Not the caller's device domain");
                lock (gate) return users.Values.FirstOrDefault(u => Equals(u["deviceDomainId"], domain["id"]));
            },
            ["user-profile.userIdentityAddEvidence"] = c =>
            {
                Obj user;
                lock (gate) user = users.GetValueOrDefault(B64(c.GetArgument<string>("id"))) ?? throw Err("Unknown user identity");
                if (!Equals(user["deviceDomainId"], CallerDomain(c)["id"])) throw Err("Not the caller's user identity");
                lock (gate) ((List<object>)user["evidences"]).Add(new Obj(c.GetArgument<Obj>("evidence")));
                return new Obj { ["id"] = user["id"], ["event"] = "UserIdentityEvidenceAdded" };
            },

            ["organization.legalEntitiesByPartition"] = c =>
            {
                var partition = PartitionById(c.GetArgument<string>("partitionId"));
                return new Obj { ["items"] = LegalEntities.Where(le => Equals(le["partitionId"], partition["id"])).ToList() };
            },

            ["evidence.deviceAppEvidenceSetConfig"] = c =>
            {
                if (B64(c.GetArgument<string>("deviceAppId")) != (string)App["id"]) throw Err("Unknown device app");
                var partition = PartitionById(c.GetArgument<string>("partitionId"));
                var legalEntityId = c.GetArgument<string>("legalEntityId");
                if (legalEntityId != null && !LegalEntities.Any(le => (string)le["id"] == B64(legalEntityId) && Equals(le["partitionId"], partition["id"])))
                    throw Err($"Unknown legal entity {legalEntityId} in partition {partition["key"]}");
                return new Obj
                {
                    ["queryTime"] = DateTime.UtcNow,
                    ["deviceAppEvidenceSet"] = AppEvidenceSets.FirstOrDefault(s => partition["key"].Equals(s["partitionKey"])),
                };
            },
            ["evidence.evidenceSet"] = c => evidenceSets.GetValueOrDefault(B64(c.GetArgument<string>("id"))) ?? throw Err("Unknown evidence set"),
            ["evidence.uploadDeviceEvidence"] = c =>
            {
                var device = DeviceById(c.GetArgument<string>("deviceId"));
                if (device == null || (string)device["id"] != Caller(c)) throw Err("deviceId must be the calling device");
                string content = c.GetArgument<string>("content"), signature = c.GetArgument<string>("signature");
                using var rsa = Rsa((string)device["publicKey"]);
                bool valid;
                try { valid = rsa.VerifyData(Encoding.UTF8.GetBytes(content), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (FormatException) { valid = false; }
                if (!valid) throw Err("Invalid signature: the content is not signed by the device's key");
                var id = NewId();
                lock (gate)
                    evidence.Add(new Obj
                    {
                        ["id"] = id, ["deviceId"] = device["id"], ["content"] = content, ["signature"] = signature,
                        ["uploadTime"] = c.GetArgument<DateTime>("uploadTime"), ["receivedUtc"] = DateTime.UtcNow,
                    });
                return id;
            },

            ["document-store.storeBase64EncodedDocument"] = c =>
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(c.GetArgument<string>("contentBase64")); }
                catch (FormatException) { throw Err("contentBase64 is not base64"); }
                var doc = new Obj { ["id"] = NewId(), ["hash"] = Hex(SHA256.HashData(bytes)) };
                lock (gate)
                    documents.Add(new Obj(doc)
                    { ["originalName"] = c.GetArgument<string>("originalName"), ["documentType"] = c.GetArgument<string>("documentType"), ["bytes"] = bytes });
                return doc;
            },

            ["session-management.loginUser"] = c =>
            {
                lock (gate)
                    if (!webLoginNonces.Remove(c.GetArgument<string>("nonce"), out var issued) || issued < DateTime.UtcNow.AddMinutes(-10))
                        throw Err("Invalid (or expired) nonce");
                var legalEntityId = c.GetArgument<string>("legalEntityId");
                var legalEntity = LegalEntities.FirstOrDefault(le => (string)le["id"] == B64(legalEntityId)) ?? throw Err($"Unknown legal entity {legalEntityId}");
                if (!Enabled(DeviceById(c.GetArgument<string>("deviceId")))) throw Err("The device is not registered");
                Console.WriteLine($"Web login of {legalEntity["key"]} from device {c.GetArgument<string>("deviceId")} at {c.GetArgument<decimal?>("latitude")},{c.GetArgument<decimal?>("longitude")}");
                return new Obj { ["legalEntity"] = legalEntity, ["partition"] = Partitions.First(p => Equals(p["id"], legalEntity["partitionId"])) };
            },

            ["web-purchase.createClientApiToken"] = c => Issue("webPurchaseClient", Math.Clamp(c.GetArgument<int?>("requestedExpirationSeconds") ?? 3600, 60, 86400)),
            ["web-purchase.loginUser"] = c =>
            {
                string nonce = c.GetArgument<string>("nonce"), key = c.GetArgument<string>("accountingEntityKey");
                Obj ev;
                lock (gate)
                {
                    if (!purchaseNonces.TryGetValue(nonce, out var pn) || sessions.ContainsKey(nonce)) throw Err("Invalid (or expired) nonce");
                    var partition = (Obj)pn["partition"];
                    var buyer = LegalEntities.FirstOrDefault(le => Equals(le["partitionId"], partition["id"]) && le["accountingEntityId"] != null &&
                        key.Equals((string)le["key"], StringComparison.OrdinalIgnoreCase));
                    if (buyer == null) throw Err($"{key} is not a valid accounting entity in partition {partition["id"]}, so no session was started");
                    ev = sessions[nonce] = new Obj
                    {
                        ["nonce"] = nonce, ["sessionId"] = NewId(), ["merchantAccountingEntityId"] = pn["merchantAccountingEntityId"],
                        ["buyerAccountingEntity"] = new Obj { ["id"] = buyer["accountingEntityId"], ["key"] = buyer["key"], ["name"] = buyer["name"], ["legalEntity"] = buyer },
                        ["activeOrder"] = null, ["expirationTimeUtc"] = DateTime.UtcNow.AddMinutes(30), ["sentAtUtc"] = DateTime.UtcNow,
                    };
                }
                List<IObserver<object>> targets;
                lock (gate) targets = observers.Where(o => o.Nonce == nonce).Select(o => o.Observer).ToList();
                targets.ForEach(o => o.OnNext(ev));
                return new Obj { ["sessionId"] = ev["sessionId"], ["activeOrderId"] = null };
            },
        };
    }
}
