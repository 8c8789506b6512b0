/*
 * Drives the example's home page through whole jobs as a user would, by queuing console answers on
 * a Screen and then checking both the printed output and the state of Config and the backend
 * replacement. Backend is a class fixture, so all tests share one instance: it gives the example a
 * new HOME, starts the backend, points the example's configured URLs at it and keeps the home page
 * running in the background. The tests build on each other's state, so WrittenOrder runs them in
 * source order: the first registers and configures, and later ones restore, log out, scan and
 * upload. The assembly turns off parallel runs because the console and Config are process-wide.
 * The last test stops the backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Protocols.Services;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The backend replacement on a free port, and the example started against it with its own profile.
    /// </summary>
    public class Backend : IAsyncLifetime
    {
        /// <summary>
        /// Created before the example starts, because its constructor takes over Console output and
        /// input for the whole process.
        /// </summary>
        public Screen Screen { get; private set; }
        public WebApplication App { get; private set; }
        public Server.Store Store { get; private set; }
        public string BaseUrl { get; private set; }
        public HomePage Home { get; private set; }

        public async Task InitializeAsync()
        {
            // A newly created temporary directory as HOME means anything the example keeps under
            // the user's home starts empty for this run.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("device").FullName);
            Screen = new Screen();
            (App, BaseUrl) = await Server.Program.StartAsync(0);
            // Taken from the running server's services; the tests read issued email codes and
            // stored evidence from it and edit its partitions directly.
            Store = App.Services.GetRequiredService<Server.Store>();
            var settings = Settings.Load(Path.Combine(AppContext.BaseDirectory, "example.appsettings.json"));
            foreach (var instance in settings.Instances)
                instance.ConfigUrl = instance.ConfigUrl.Replace("127.0.0.1:5180", new Uri(BaseUrl).Authority).Replace("localhost:5180", "localhost:" + new Uri(BaseUrl).Port);
            Home = Program.Start(settings);
            // Not awaited: the home page keeps running and reading its answers from Screen while
            // each test queues answers and waits.
            _ = Application.RunAsync(Home);
        }

        public Task DisposeAsync() => App.StopAsync();
    }

    /// <summary>Runs the tests of a class in the order they are written.</summary>
    public class WrittenOrder : ITestCaseOrderer
    {
        /// <summary>
        /// Sorts by each method's metadata token, which the C# compiler assigns in declaration
        /// order, so every test sees the state the ones above it left.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
    }

    // Each job through the example's home page, as a user would, against the backend replacement.
    [TestCaseOrderer("Tests.WrittenOrder", "Tests")]
    public class JobTests : IClassFixture<Backend>
    {
        /// <summary>
        /// Home is the heading the home page prints, and waiting for a fresh copy of it marks the
        /// end of a job; Tap is the prompt text before a button is chosen by its text.
        /// </summary>
        const string Email = "ada@example.com", Home = "=== CALDATO Example ===", Tap = "tap a button";
        readonly Backend _backend;
        readonly Screen _screen;

        public JobTests(Backend backend)
        {
            _backend = backend;
            _screen = backend.Screen;
        }

        /// <summary>
        /// Fetches a code from the backend synchronously; the text is then fed to the example as if
        /// the camera had read it.
        /// </summary>
        string Qr(string path) => new HttpClient().GetStringAsync(_backend.BaseUrl + path).Result;

        [Fact]
        public async Task SetUpRegistersANewUserThenConfigures()
        {
            // Play only queues answers. Each answer is handed out when the example reads a line
            // and its expected text has appeared after the previous answer's prompt.
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Local"), ("does the owner authenticate", "yes"),
                ("Registration Type?", "1"));
            Form(Email, "Ada", "Lovelace");
            // Two Email Code prompts are expected: the first gets a made-up code, the second the
            // one the backend issued.
            _screen.Play(("Email Code", "12345"));
            // The Func overload reads the issued code only when the prompt appears, after the
            // backend has sent it; reading it while queuing would come too early.
            _screen.Play("Email Code", () => Server.Store.LastEmailCode(Email));
            _screen.Play(("Registration Successful", ""));
            // Returns once every queued answer has been taken and the home heading is printed
            // after the last one.
            await _screen.WaitFor(Home);
            Assert.True(Config.IsRegistered);

            // The second Configure finds the device registered and goes on to the terms, the name,
            // the tenant and its legal entity; Name is expected twice, answered A and then with
            // the full name.
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Local"), ("Review now?", "Yes"), ("Do you agree?", "Agree"),
                ("Name", "A"), ("Name", "Ada Lovelace"), ("Choose Tenant", "ACME"), ("Choose ACME Entity", "ACME-STORE"));
            await _screen.WaitFor(Home);
            Assert.True(Config.IsInitialized && Config.TermsOfUseAccepted);
            Assert.Equal("ACME-STORE", ConfigSettings.LegalEntityKey);
            // After querying the owner credentials, the owner device must be this device, and the
            // user identity must hold a terms evidence whose value is the accepted document's
            // hash.
            await Config.Current.QueryOwnerCredentialsAsync(null);
            Assert.Equal(Config.Current.CachedDeviceId, Config.Current.Owner.DeviceId);
            Assert.Contains(Config.Current.UserIdentity.Evidences, e => e.Type == "USER_TERMS_AND_CONDITIONS" && e.CachedValue == ConfigSettings.TermsOfUseDocHash);
        }

        [Fact]
        public async Task RestoreFindsTheSetUpAgain()
        {
            // A new instance is built from the settings file, so the device id, tenant and entity
            // checked below can only come from Restore; the configured instance's ConfigUrl is
            // kept because the file still names port 5180.
            var configured = Config.Current;
            var settings = Settings.Load(Path.Combine(AppContext.BaseDirectory, "example.appsettings.json")).Instances[0];
            Config.Current = new ConfigInstance(settings.Name, settings.WalletId, configured.ConfigUrl, settings.ClientJwtCreateSigningSecret,
                settings.ClientJwtWebPurchaseCreateSigningSecret, settings.ClientJwtWebPurchaseCreateMerchantSecret, settings.AppPublicKey, settings.AppPrivateKey);
            try
            {
                _screen.Play((Tap, "Restore"));
                await _screen.WaitFor(Home);
                Assert.Equal(configured.CachedDeviceId, Config.Current.CachedDeviceId);
                Assert.Equal("ACME", Config.Current.Partition.Key);
                Assert.Equal("ACME-STORE", Config.Current.Partition.LegalEntity.Key);
                // Only the output after the last Restore is searched: no environment, tenant or
                // entity choice may be asked there.
                Assert.DoesNotContain("Choose", _screen.Printed[_screen.Printed.LastIndexOf("Restore")..]);
            }
            finally
            {
                // Put back so the later tests keep working with the instance the first test
                // configured.
                Config.Current = configured;
            }
        }

        [Fact]
        public async Task OwnerAuthenticatesAgainAfterInactivityAndLogOut()
        {
            var tracker = Config.AuthTracker;
            // The owner authenticated during setup, so the next check is due more than nine
            // minutes later.
            Assert.True(tracker.NextTimeToAuthenticate > DateTime.Now.AddMinutes(9));

            // Logging out clears the last activity and makes authentication due at once.
            _screen.Play((Tap, "Log out"));
            await _screen.WaitFor(Home);
            Assert.False(tracker.IsAuthenticated);
            Assert.Null(tracker.LastActivity);
            Assert.True(tracker.NextTimeToAuthenticate <= DateTime.Now);

            // Declining to authenticate returns to the home page without a scan.
            _screen.Play((Tap, "Tunnel scan"), ("does the owner authenticate", "no"));
            await _screen.WaitFor(Home);
            Assert.False(tracker.IsAuthenticated);

            // After authenticating, the camera gets an empty read, and the next due time is
            // exactly the last activity plus the timeout.
            _screen.Play((Tap, "Tunnel scan"), ("does the owner authenticate", "yes"), ("[camera]", ""));
            await _screen.WaitFor(Home);
            Assert.Equal(tracker.LastActivity + tracker.InactivityTimeout, tracker.NextTimeToAuthenticate);

            // A 1 ms timeout has lapsed after 10 ms, so the next scan must ask for authentication
            // again, which the script answers.
            tracker.InactivityTimeout = TimeSpan.FromMilliseconds(1);
            await Task.Delay(10);
            _screen.Play((Tap, "Tunnel scan"), ("does the owner authenticate", "yes"), ("[camera]", ""));
            await _screen.WaitFor(Home);
            // Restored before the assertion, so a failing check cannot leave the 1 ms timeout to
            // later tests.
            tracker.InactivityTimeout = TimeSpan.FromMinutes(10);
            Assert.True(tracker.IsAuthenticated);
        }

        [Fact]
        public async Task WebLoginLogsTheLegalEntityIn()
        {
            var qr = Qr("/weblogin/qr");
            // An unreadable code brings up the try-again prompt, and the real code is then read.
            _screen.Play((Tap, "Web login scan"), ("[camera]", "not a code"), ("try again?", "Try Again"), ("[camera]", qr));
            await _screen.WaitFor(Home);
            Assert.Contains("Login Session Id", _screen.Printed);
            // Every page opened during the job has been closed: only HomePage pages remain on
            // either stack.
            Assert.DoesNotContain(_backend.Home.Navigation.NavigationStack.Concat(_backend.Home.Navigation.ModalStack), p => p is not HomePage);

            // before the device has a location fix it logs in without one
            var located = DependencyService.Get<IGeoLocationService>();
            // A service that reports no location; the original is put back in finally so later
            // jobs have a location again.
            DependencyService.RegisterSingleton<IGeoLocationService>(new NoLocationFix());
            try
            {
                _screen.Play((Tap, "Web login scan"), ("[camera]", Qr("/weblogin/qr")));
                // Seeing Login Session Id first shows that the login completed without a location,
                // not only that the home page came back.
                await _screen.WaitFor("Login Session Id");
                await _screen.WaitFor(Home);
            }
            finally
            {
                DependencyService.RegisterSingleton(located);
            }

            // the same code again: its nonce is used up
            _screen.Play((Tap, "Web login scan"), ("[camera]", qr), ("Invalid or expired code", "Cancel"));
            await _screen.WaitFor(Home);

            // a code of an environment that is not configured starts the environment choice
            _screen.Play((Tap, "Web login scan"), ("[camera]", "{\"u\":\"http://127.0.0.1:1/config/graphql\",\"wn\":\"n\"}"),
                ("not currently valid", ""), ("Choose Environment", "Local"));
            await _screen.WaitFor(Home);
            Assert.True(Config.IsInitialized);
        }

        [Fact]
        public async Task WebPurchaseShowsTheSessionEvent()
        {
            // The code's JSON carries the nonce, which the example prints in its started message.
            var qr = Qr("/webpurchase/qr?partition=ACME&merchant=ACME-STORE");
            var nonce = Newtonsoft.Json.Linq.JObject.Parse(qr)["nonce"].ToString();
            _screen.Play((Tap, "Web purchase scan"), ("[camera]", qr), ("started for " + nonce, "Done"));
            await _screen.WaitFor(Home);

            // a subscription that the backend refuses is answered with its errors alone
            using (var subscriber = new WebPurchaseSubscriber())
            {
                // Only output printed after this point is searched, so earlier messages cannot
                // satisfy the check.
                var printed = _screen.Printed.Length;
                await subscriber.StartSubscriptionAsync("no-such-nonce");
                // The subscription's errors arrive asynchronously; this polls up to 100 times at
                // 50 ms each, about 5 s, before asserting.
                for (var i = 0; i < 100 && !_screen.Printed[printed..].Contains("[Info] Invalid (or expired) nonce"); i++)
                    await Task.Delay(50);
                Assert.Contains("[Info] Invalid (or expired) nonce", _screen.Printed[printed..]);
            }

            // a legal entity that is not an accounting entity of the partition
            Config.Current.Partition.SetMember("ACME-GUEST");
            // The partition's member is ACME-GUEST for this scan only and is switched back in
            // finally, so later jobs keep ACME-STORE.
            try
            {
                _screen.Play((Tap, "Web purchase scan"), ("[camera]", Qr("/webpurchase/qr?partition=ACME&merchant=ACME-STORE")),
                    ("ACME-GUEST is not a valid accounting entity in partition " + Config.Current.Partition.Id, ""));
                await _screen.WaitFor(Home);
            }
            finally
            {
                Config.Current.Partition.SetMember("ACME-STORE");
            }
        }

        [Fact]
        public async Task TunnelScanTakesTheCurrentInstancesCode()
        {
            // A code is a tunnel id followed by an instance name: the one naming Localhost is
            // refused, while the one naming Local, the current instance, is taken.
            _screen.Play((Tap, "Tunnel scan"), ("[camera]", "t-1,Localhost"), ("Invalid tunnel scan", "Try Again"), ("[camera]", "t-7,Local"));
            await _screen.WaitFor(Home);
            await _screen.WaitFor("tunnel t-7");
            Assert.Equal("t-7", _backend.Home.TunnelId);
        }

        [Fact]
        public async Task EvidenceIsCapturedAndUploadedSigned()
        {
            // 3000 random bytes in a file with a new name; the upload is recognised by the SHA-256
            // of this content.
            var photo = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            File.WriteAllBytes(photo, RandomNumberGenerator.GetBytes(3000));
            Capture(photo);
            await _screen.WaitFor(Home);
            // Capturing only queues the evidence; nothing is sent until Upload evidence is tapped.
            Assert.Equal(1, DependencyService.Get<IEvidenceUploaderService>().GetQueueDepth());

            _screen.Play((Tap, "Upload evidence"));
            await _screen.WaitFor("Evidence queue depth 0");
            // Convert.ToHexString gives upper case, so it is lowered to match the 64-character
            // lowercase hex that the stored content must contain.
            var photoHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(photo))).ToLower();
            Assert.Contains(_backend.Store.StoredEvidence(), e => ((string)e["content"]).Contains(photoHash) && ((string)e["content"]).Contains("At the door"));
        }

        [Fact]
        public async Task SecondDeviceOfTheUserTakesOverAsOwner()
        {
            // Localhost is a second configured instance, so this registers another device for the
            // same user.
            var first = Config.Current;
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Localhost"), ("Registration Type?", "2"));
            // An unknown email is refused and the form returns. Then a wrong code is refused, the
            // form is submitted again with an empty email, and the issued code is entered.
            Form("nobody@example.com");
            _screen.Play(("Unknown Email", "Try Again"));
            Form(Email);
            _screen.Play(("Email Code", "000000"), ("Invalid Code", ""));
            Form("");
            _screen.Play("Email Code", () => Server.Store.LastEmailCode(Email));
            _screen.Play(("Registration Successful", ""));
            await _screen.WaitFor(Home);
            Assert.NotEqual(first.CachedDeviceId, Config.Current.CachedDeviceId);

            // this device gives way to the owner: it is deregistered, and registers again
            var printed = _screen.Printed.Length;
            // Giving way deregisters this device, and nothing printed while doing so may contain
            // failed.
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Localhost"), ("Multi-Device Choice", "Use Other Device (deregister this device)"),
                ("un-register this", "Yes"));
            await _screen.WaitFor(Home);
            Assert.DoesNotContain("failed", _screen.Printed[printed..]);
            await Config.Current.QueryOwnerCredentialsAsync(null);
            Assert.Equal("Unregistered", Config.Current.RegisteredDevice.Status);
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Localhost"), ("Registration Type?", "2"));
            Form(Email);
            _screen.Play("Email Code", () => Server.Store.LastEmailCode(Email));
            // answering No to the owner's choice leaves the home page free again
            _screen.Play(("Registration Successful", ""), ("Multi-Device Choice", "Use Local Device (deauthorize other device)"),
                ("revoke that authorization", "No"));
            await _screen.WaitFor(Home);

            // the tenant's legal entities fail to load once: the next configure loads them again
            var acme = _backend.Store.Partitions.Find(p => (string)p["key"] == "ACME");
            // Taken out of the store for one configure and added back after it; on that configure
            // the entity choice is answered with Cancel.
            _backend.Store.Partitions.Remove(acme);
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Localhost"), ("Multi-Device Choice", "Use Local Device (deauthorize other device)"),
                ("revoke that authorization", "Yes"), ("Choose Tenant", "ACME"), ("Choose ACME Entity", "Cancel"));
            await _screen.WaitFor(Home);
            _backend.Store.Partitions.Add(acme);
            // With ACME back, only the entity is asked, because this device became the owner when
            // the revoke was answered Yes.
            _screen.Play((Tap, "Configure"), ("Choose Environment", "Localhost"), ("Choose ACME Entity", "ACME-CUSTOMER"));
            await _screen.WaitFor(Home);
            Assert.Equal("ACME-CUSTOMER", Config.Current.Partition.LegalEntity.Key);
            Assert.Equal(Config.Current.CachedDeviceId, Config.Current.Owner.DeviceId);
        }

        /// <summary>
        /// Stops the backend and leaves it down, so this job has to come last.
        /// </summary>
        [Fact]
        public async Task EvidenceStaysQueuedWhenTheDocumentStoreFails()
        {
            // Any file serves as the photo here; the backend is then stopped so the upload cannot
            // reach the document store.
            Capture(Path.Combine(AppContext.BaseDirectory, "data.json"));
            await _screen.WaitFor(Home);
            await _backend.App.StopAsync();

            _screen.Play((Tap, "Upload evidence"));
            await _screen.WaitFor("Upload evidence failed");
            // The failed item stays queued: the depth is 1 because the previous job emptied the
            // queue.
            Assert.Equal(1, DependencyService.Get<IEvidenceUploaderService>().GetQueueDepth());
        }

        /// <summary>
        /// Grants permission but reports a null location, as a device without a fix would.
        /// </summary>
        class NoLocationFix : IGeoLocationService
        {
            public bool PermissionGranted => true;
            public Xamarin.Essentials.Location CurrentLocation => null;
            public Task VerifyPermissionAsync() => Task.CompletedTask;
        }

        /// <summary>
        /// Answers the registration form's fields in the order they are asked, using empty lines
        /// for the empty values, then taps Submit.
        /// </summary>
        void Form(string email, string givenName = "", string familyName = "") =>
            _screen.Play(("GivenName", givenName), ("FamilyName", familyName), ("MiddleName", ""), ("PreferredName", ""),
                ("Email", email), ("SmsPhoneNumber", ""), (Tap, "Submit"));

        /// <summary>
        /// Chooses the Delivery Evidence set, gives its value, and answers the file-path prompt
        /// twice with the same file.
        /// </summary>
        void Capture(string photo) =>
            _screen.Play((Tap, "Capture evidence"), ("Capture Evidence", "Delivery Evidence"), ("The value", "At the door"),
                ("The path of the file", photo), ("The path of the file", photo));
    }
}
