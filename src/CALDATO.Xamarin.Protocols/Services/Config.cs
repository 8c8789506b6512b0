/*
 * Declares shared vocabulary for configuration and evidence work: which token a request carries,
 * the steps of the configuration flow, kinds of configuration change and registration outcomes. It
 * also declares interfaces for an evidence-set cache, terms-of-use acceptance, evidence upload,
 * web purchase subscriptions, and callbacks after legal entities or partitions are retrieved. It
 * contains only declarations, no behavior.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using CALDATO.Protocols.GraphQL.Client;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services
{
    /// <summary>
    /// Selects the token sent with a request; in this code base Standard accompanies evidence set
    /// queries and Device accompanies evidence uploads.
    /// </summary>
    public enum Jwt
    {
        Standard,
        WebPurchaseClient,
        Device,
        Session
    }

    public enum ConfigFlowState
    {
        Start,
        SelectEnvironment,
        Authenticate,
        Register,
        OwnerVerification,
        TermsOfUse,
        Tenant,
        Impersonate,
        LocationServices,
        ClockAccuracy,
        Configured,
        Canceled,
        Unauthenticated,
        Unregistered
    }

    public enum ConfigChangeType
    {
        Initialized,
        Instance,
        Authentication,
        DeviceRegistration,
        TermsOfUse,
        Tenant,
        Impersonation,
        LocationServicesPermissions,
        DeviceAppEvidenceSet,
        OnResume,
        ActionComplete,
        EvidenceCaptured,
        EvidenceUploaded,
        LastActivity
    }
        
    public enum RegistrationResult
    {
        Cancel,
        Success,
        UseNew,
        Failure
    }
    
    public interface IEvidenceSetCache
    {
        /// <summary>
        /// Lookup is keyed by both id and time, so one set id may resolve to different versions for
        /// different query times.
        /// </summary>
        Task<EvidenceSetAsOf> GetEvidenceSetAsync(string evidenceSetId, DateTime queryTime);

        /// <summary>
        /// Stores a set against the time it was queried for, matching the time argument of
        /// GetEvidenceSetAsync.
        /// </summary>
        void Add(EvidenceSet evidenceSet, DateTime queryTime);

        void Add(DeviceAppEvidenceSetConfig deviceAppEvidenceSetConfig);
    }

    public interface ITermsOfUseService
    {
        public void Initialize(EvidencePropertyConfig propConfig);

        public Task<string> GetAcceptanceAsync(Page fromPage, IWaitIndicator waitIndicator = null);
    }

    public interface IEvidenceUploaderService
    {
        public int QueueDepth { get; }

        int GetQueueDepth();

        Task UploadEvidenceFoldersAsync();
        /// <summary>
        /// Uploads a single captured evidence folder, given by its path, and returns a string
        /// result.
        /// </summary>
        Task<string> UploadCapturedEvidenceFolderAsync(string dir);
        public string AndroidPictureCleanupFolder { get; set; }
        public bool IsSafeToCleanUp { get; set; }
    }

    public interface IWebPurchaseSubscriber : IDisposable
    {
        Task StartSubscriptionAsync(string loginNonce);
        /// <summary>
        /// This overload also takes a callback that receives each subscription message carrying a
        /// session event result.
        /// </summary>
        Task StartSubscriptionAsync(string loginNonce, Action<GraphQLResponse<CALDATO.Protocols.GraphQL.Client.Types.WebPurchase.SessionEventResult>> onSubscriptionMessage);
    }

    public interface IProvideWebPurchaseSubscriber
    {
        IWebPurchaseSubscriber Subscriber { get; }
    }

    public interface ILegalEntityEvents
    {
        Task OnLegalEntitiesRetrievedAsync();
    }

    public interface IPartitionsEvents
    {
        Task OnPartitionsRetrievedAsync();
    }
}
