/*
 * A Xamarin.Forms page that shows a status line above a stack of buttons, each running one async
 * job. Every button shows the page's busy indicator while its job runs, writes any exception to
 * the console and refreshes the status afterwards. Scan and evidence jobs go through
 * Authenticated, which runs them only when the shared Config.AuthTracker validates the session.
 * The status reads Config.Current, the auth tracker, the latest tunnel scan and the evidence
 * uploader's queue depth. WebPurchasePage forwards subscriptions to its own WebPurchaseSubscriber
 * and shows each session event until Done disposes the subscriber and pops the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALDATO.Protocols.GraphQL.Client.Types.WebPurchase;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Services;
using GraphQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Example
{
    /// <summary>
    /// The home page: the state of the set-up, and a button for each job.
    /// </summary>
    public class HomePage : ContentPage, IWaitIndicator
    {
        /// <summary>
        /// Kept so the upload job can hand its Android picture cleanup folder to the uploader
        /// before each upload.
        /// </summary>
        readonly Settings _settings;
        readonly Label _status = new Label();
        /// <summary>
        /// Null until the Tunnel scan button first runs, and replaced on each tunnel scan, so
        /// TunnelId always reports the latest one.
        /// </summary>
        TunnelScanService _tunnelScan;

        public IBusy WaitIndicator { get; }

        public HomePage(Settings settings)
        {
            _settings = settings;
            // The indicator is bound to this page and exposed through IWaitIndicator, because the
            // scan services are given this page.
            WaitIndicator = new PageBusyIndicator(this);
            Title = "CALDATO Example";
            var layout = new StackLayout();
            layout.Children.Add(_status);
            // Configuring and restoring run without Authenticated, since they come before any user
            // is logged in.
            Add(layout, "Configure", () => Config.Flow.ConfigureAsync());
            Add(layout, "Restore", RestoreAsync);
            Add(layout, "Web login scan", () => Authenticated(() => new WebLoginService(Config.Scanner, this).ScanAsync()));
            Add(layout, "Web purchase scan", () => Authenticated(() => new WebPurchaseLoginService(Config.Scanner, this, () => new WebPurchasePage()).ScanAsync()));
            // The service is stored in the field before its scan starts, so TunnelId can read from
            // it as soon as it exists.
            Add(layout, "Tunnel scan", () => Authenticated(() => (_tunnelScan = new TunnelScanService(Config.Scanner, this, Config.Current)).ScanAsync()));
            Add(layout, "Capture evidence", () => Authenticated(CaptureEvidenceAsync));
            Add(layout, "Upload evidence", () => Authenticated(UploadEvidenceAsync));
            // Logging out is synchronous, so an already completed task is returned to fit the job
            // signature.
            Add(layout, "Log out", () => { Config.AuthTracker.LogoutUser(); return Task.CompletedTask; });
            Content = layout;
            ShowStatus();
        }

        /// <summary>
        /// Null before the first tunnel scan; ShowStatus prints "-" for it.
        /// </summary>
        public string TunnelId => _tunnelScan?.TunnelId;

        /// <summary>
        /// Refreshes the status whenever the page shows again, for example after a pushed scanner
        /// or web purchase page is popped.
        /// </summary>
        protected override void OnAppearing() => ShowStatus();

        void Add(StackLayout layout, string text, Func<Task> job)
        {
            var button = new Button { Text = text };
            button.Clicked += async (sender, e) =>
            {
                // The button text is the key; PopAsync in the finally block uses the same text, so
                // the indicator is removed even when the job throws.
                WaitIndicator.PushDeferred(text);
                try
                {
                    await job();
                }
                catch (Exception ex)
                {
                    // The exception stops here: only its message is written, and the button stays
                    // usable for another try.
                    Console.WriteLine($"{text} failed: {ex.Message}");
                }
                finally
                {
                    await WaitIndicator.PopAsync(text);
                    // Runs after every job, whether it succeeded or failed.
                    ShowStatus();
                }
            };
            layout.Children.Add(button);
        }

        public void ShowStatus()
        {
            var current = Config.Current;
            // Config.Current is null until a config is restored or configured; the
            // null-conditional reads print "-" when there is no partition or legal entity yet.
            _status.Text = current == null ? "Not initialized" :
                $"Environment {current.InstanceName}, registered {current.IsRegistered}, tenant {current.Partition?.Key ?? "-"}, " +
                $"legal entity {current.Partition?.LegalEntity?.Key ?? "-"}, authenticated {Config.AuthTracker?.IsAuthenticated}, " +
                $"tunnel {TunnelId ?? "-"}, evidence queue {DependencyService.Get<IEvidenceUploaderService>().GetQueueDepth()}";
        }

        public Task RestoreAsync() => Config.InitCurrent();

        public async Task Authenticated(Func<Task> job)
        {
            // When validation returns false, the job is skipped without any message from this
            // method.
            if (await Config.AuthTracker.ValidateAuthenticationAsync(this))
                await job();
        }

        /// <summary>Persists a capture of one evidence set of the legal entity, with the values the user gives.</summary>
        public async Task CaptureEvidenceAsync()
        {
            var deviceAppEvidenceSetConfig = Config.Current.Partition?.LegalEntity?.DeviceAppEvidenceSetConfig;
            // Comparing with true treats a missing config or evidence set the same as one with no
            // evidence sets.
            if (deviceAppEvidenceSetConfig?.DeviceAppEvidenceSet?.HasEvidenceSets != true)
            {
                await DisplayAlert("Capture Evidence", "The legal entity has no evidence sets: configure first.", "Ok");
                return;
            }

            var evidenceSets = deviceAppEvidenceSetConfig.DeviceAppEvidenceSet.EvidenceSets;
            var name = await DisplayActionSheet("Capture Evidence", "Cancel", null, evidenceSets.Select(e => e.EvidenceSet.Name).ToArray());
            // Cancel, or dismissing the sheet, gives a name no set has, so Find returns null and
            // nothing is captured. With duplicate names, the first set wins.
            var evidenceSetConfig = evidenceSets.Find(e => e.EvidenceSet.Name == name);
            if (evidenceSetConfig == null)
                return;

            // The persister is disposed when the method ends, including on the early return when a
            // prompt is cancelled.
            using var persister = new EvidencePersister(deviceAppEvidenceSetConfig, evidenceSetConfig);
            var properties = evidenceSetConfig.EvidenceSet.Properties;
            // Holds one value per property, at the same index as the property.
            var items = new string[properties.Count];
            for (int i = 0; i < properties.Count; i++)
            {
                var property = properties[i].EvidenceProperty;
                // The type is compared in lower case, so "Photo" and "photo" both count as a file.
                var type = property.PropertyType.ToLower();
                var isFile = type == "photo" || type == "signature";
                var value = await DisplayPromptAsync(properties[i].Label ?? property.Label ?? property.Key, isFile ? "The path of the file" : "The value");
                // A cancelled prompt abandons the whole capture, and nothing is persisted.
                if (value == null)
                    return;
                // An empty answer means no file: nothing is copied, and the value becomes null
                // below.
                if (isFile && value != "")
                {
                    // the uploader reads the file from the capture folder
                    var fileName = property.Key + Path.GetExtension(value);
                    // File.Copy does not overwrite, so it throws if the capture folder already
                    // holds that name; the button handler then logs the failure.
                    File.Copy(value, Path.Combine(persister.CaptureFolderPath, fileName));
                    // A photo stores the bare file name, while a signature stores compact JSON
                    // such as {"Hash":"front.png"}.
                    value = type == "photo" ? fileName : new JObject { ["Hash"] = fileName }.ToString(Formatting.None);
                }
                // An empty answer is stored as null.
                items[i] = value == "" ? null : value;
            }
            // Runs only once every prompt has been answered.
            await persister.PersistCapturedEvidenceContentAsync(items);
        }

        public async Task UploadEvidenceAsync()
        {
            var uploader = DependencyService.Get<IEvidenceUploaderService>();
            // Set before the upload so the uploader uses the folder from the settings.
            uploader.AndroidPictureCleanupFolder = _settings.AndroidPictureCleanupFolder;
            await uploader.UploadEvidenceFoldersAsync();
            // Reports how many items are still queued after the upload pass.
            Console.WriteLine($"Evidence queue depth {uploader.GetQueueDepth()}");
        }
    }

    /// <summary>
    /// The app's web purchase page: shows the session events of the web purchase.
    /// </summary>
    public class WebPurchasePage : ContentPage, IProvideWebPurchaseSubscriber, IWebPurchaseSubscriber
    {
        /// <summary>
        /// Owned by this page and disposed by Dispose.
        /// </summary>
        readonly WebPurchaseSubscriber _subscriber = new WebPurchaseSubscriber();
        readonly Label _event = new Label { Text = "Waiting for the session to start" };

        public WebPurchasePage()
        {
            Title = "Web Purchase";
            var done = new Button { Text = "Done" };
            done.Clicked += async (sender, e) =>
            {
                // The subscription is disposed before the page is popped, so no more events reach
                // its label.
                Dispose();
                await Navigation.PopAsync();
            };
            Content = new StackLayout { Children = { _event, done } };
        }

        /// <summary>
        /// The page is its own subscriber.
        /// </summary>
        public IWebPurchaseSubscriber Subscriber => this;

        /// <summary>
        /// The last event text is read back from the label itself.
        /// </summary>
        public string SessionEvent => _event.Text;

        /// <summary>
        /// This overload sends every message to OnSessionEvent, which updates the label.
        /// </summary>
        public Task StartSubscriptionAsync(string loginNonce) => _subscriber.StartSubscriptionAsync(loginNonce, OnSessionEvent);

        /// <summary>
        /// This overload passes the caller's handler through, so the label is not updated.
        /// </summary>
        public Task StartSubscriptionAsync(string loginNonce, Action<GraphQLResponse<SessionEventResult>> onSubscriptionMessage) =>
            _subscriber.StartSubscriptionAsync(loginNonce, onSubscriptionMessage);

        void OnSessionEvent(GraphQLResponse<SessionEventResult> response)
        {
            var sessionEvent = response.Data?.SessionEvent;
            // With no data, shows the first GraphQL error's message (empty if none is given);
            // otherwise shows the session id and nonce.
            _event.Text = sessionEvent == null ? "Session error: " + response.Errors?.FirstOrDefault()?.Message : $"Session {sessionEvent.SessionId} started for {sessionEvent.Nonce}";
            Console.WriteLine(_event.Text);
        }

        public void Dispose() => _subscriber.Dispose();
    }
}
