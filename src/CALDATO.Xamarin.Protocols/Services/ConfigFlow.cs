/*
 * Runs a device through a step-by-step setup: choosing an environment, authenticating,
 * registering, resolving which device owns the account, accepting terms of use, choosing a tenant
 * and an entity, then checking location permission and clock accuracy. ConfigureAsync loops over
 * ConfigFlowState values and calls one step method per state; each step returns the state to run
 * next. All steps read and change the static Config.Current and share the home page's wait
 * indicator, pushing and popping entries around their prompts. The constructors supply page
 * factories; when a factory is null, action sheets on the home page are shown instead. The
 * registration callbacks sign and encrypt device and user data, send GraphQL mutations, and finish
 * with an email challenge.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GraphQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Model;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Xamarin.Forms;
using XF = Xamarin.Forms;
using XE = Xamarin.Essentials;
using GraphQL.Client.Http;


namespace CALDATO.Xamarin.Protocols.Services {
	public class ConfigFlow {
		readonly ILogging _logging;
		IGeoLocationService _geoLocationService;
		IClockAccuracyService _clockAccuracyService;
		ITermsOfUseService _termsOfUseService;

		/// <summary>
		/// Taken from HomePage in the private constructor. Each step pushes an entry named after
		/// itself and pops the same name on every exit path, so pushes and pops stay balanced
		/// across the flow.
		/// </summary>
		IBusy WaitIndicator;

		public Page HomePage { get; set; }

		public Func<Task<WaitableStringPage>> EnvironmentSelectorPage { get; set; }

		public Func<Task<ProcessModalUserRegistrationInfoPage>> RegistrationPage { get; set; }

		public Func<string, string, Task<ProcessModalNewUserRegistrationInfoPage>> NewUserPage { get; set; }

		public Func<Task<ProcessModalExistingUserRegistrationInfoPage>> ExistingUserPage { get; set; }

		public Func<Task<WaitableStringPage>> TenantSelectorPage { get; set; }

		public Func<Task<WaitableStringPage>> EntitySelectorPage { get; set; }

		/// <summary>
		/// Set to 1 while ConfigureAsync runs and reset to 0 in its finally block.
		/// Interlocked.Exchange checks and sets it in one step, so only one configuration run is
		/// active at a time.
		/// </summary>
		int _isConfiguring = 0;

		/// <summary>
		/// Sets separate new-user and existing-user page factories and leaves RegistrationPage
		/// null. RegisterAsync therefore uses its action-sheet path, which lets the user choose
		/// between the two pages.
		/// </summary>
		public ConfigFlow(
			Page homePage,
			Func<Task<WaitableStringPage>> environmentSelectorPage,
			Func<string, string, Task<ProcessModalNewUserRegistrationInfoPage>> newUserPage,
			Func<Task<ProcessModalExistingUserRegistrationInfoPage>> existingUserPage,
			Func<Task<WaitableStringPage>> tenantSelectorPage,
			Func<Task<WaitableStringPage>> entitySelectorPage) : this(homePage)
		{
			EnvironmentSelectorPage = environmentSelectorPage;
			NewUserPage = newUserPage;
			ExistingUserPage = existingUserPage;
			TenantSelectorPage = tenantSelectorPage;
			EntitySelectorPage = entitySelectorPage;
		}


		/// <summary>
		/// Sets one combined registration page factory. When it is non-null, RegisterAsync uses
		/// this page and gives it RegistrationPageCallbackAsync, which decides between the new-user
		/// and existing-user paths.
		/// </summary>
		public ConfigFlow(
			Page homePage,
			Func<Task<WaitableStringPage>> environmentSelectorPage,
	        Func<Task<ProcessModalUserRegistrationInfoPage>> registrationPage,
			Func<Task<WaitableStringPage>> tenantSelectorPage,
			Func<Task<WaitableStringPage>> entitySelectorPage) : this(homePage)
        {
			EnvironmentSelectorPage = environmentSelectorPage;
			RegistrationPage = registrationPage;
			TenantSelectorPage = tenantSelectorPage;
			EntitySelectorPage = entitySelectorPage;
		}

		/// <summary>
		/// Shared by both public constructors. HomePage must implement IWaitIndicator, or the cast
		/// to it throws InvalidCastException while the object is being built.
		/// </summary>
		ConfigFlow(Page homePage) {
			_logging = DependencyService.Get<ILogging>();
			_geoLocationService = DependencyService.Get<IGeoLocationService>();
			_clockAccuracyService = DependencyService.Get<IClockAccuracyService>();
			HomePage = homePage;
			WaitIndicator = ((IWaitIndicator)HomePage).WaitIndicator;
		}

		/// <summary>
		/// initialState lets a caller resume at a later step. For example,
		/// ConfigureAsync(ConfigFlowState.Tenant) skips choosing the environment, authenticating
		/// and registering, but only if the guard for Tenant finds partitions, an enabled
		/// configuration and a valid authentication. Returns true only when the Configured state is
		/// reached.
		/// </summary>
		public async Task<bool> ConfigureAsync(ConfigFlowState initialState =ConfigFlowState.Start)
		{
			// A second call made while a run is active sees the old value 1 and returns false at
			// once, without touching the wait indicator.
			if (Interlocked.Exchange(ref _isConfiguring, 1) == 1) return false;

			WaitIndicator.PushDeferred($"{nameof(ConfigFlow)}.{nameof(ConfigureAsync)}({initialState})", @internal: true);
			try
			{
				var state = initialState;
				// force is true only for the first pass, because it is cleared at the end of every
				// pass. If the run starts at Tenant, the tenant prompt is shown even when a
				// partition is already set. In a run that starts at Start, Tenant prompts only
				// when no partition is selected yet.
				var force = true;
				while (state <= ConfigFlowState.Configured)
				{
					// When the app is disabled, only Start and SelectEnvironment can run, so the
					// user can still switch environments. Any state ordered after
					// SelectEnvironment ends the run with false.
					if (!Config.IsAppEnabled && state > ConfigFlowState.SelectEnvironment)
					{
						return false;
					}
					switch (state)
					{

						case ConfigFlowState.Start:
							state = ConfigFlowState.SelectEnvironment;
							break;

						case ConfigFlowState.SelectEnvironment:
							state = await SelectEnvironmentAsync();
							break;

						case ConfigFlowState.Authenticate:
							state = await AuthenticateAsync();
							break;

						case ConfigFlowState.Register:
							// Each guard checks what the step needs from earlier steps. If a
							// requirement is missing, the run ends with false and does not redo
							// the step that should have provided it.
							if (!(Config.HasUrls && Config.IsAuthenticated)) return false; 
							state = await RegisterAsync();
							break;

						case ConfigFlowState.OwnerVerification:
							if (!(Config.HasPartitions && Config.IsRegistered && Config.IsAuthenticated)) return false; 
							// GetAndVerifyDeviceAndOwnerAsync can also return Authenticate, after
							// it resets the auth tracker on an HTTP 401. The loop then runs
							// authentication again.
							state = await GetAndVerifyDeviceAndOwnerAsync(ConfigFlowState.TermsOfUse);
							break;

						case ConfigFlowState.TermsOfUse:
							if (!(Config.HasPartitions && Config.IsEnabled && Config.IsAuthenticated)) return false;
							state = await VerifyTermsOfUseAsync(ConfigFlowState.Tenant);
							break;

						case ConfigFlowState.Tenant:
							if (!(Config.HasPartitions && Config.IsEnabled && Config.IsAuthenticated)) return false;
							state = await SelectTenantAsync(force);
							break;

						case ConfigFlowState.Impersonate:
							if (!(Config.HasPartitions && Config.IsEnabled && Config.IsAuthenticated && Config.Current.Partition != null)) return false;
							state = await SelectEntityAsync(force);
							break;

						case ConfigFlowState.LocationServices:
							state = await EnsureLocationServicesAsync();
							break;

						case ConfigFlowState.ClockAccuracy:
							state = await MeasureClockAccuracyAsync();
							break;

						case ConfigFlowState.Configured:
							// The chosen environment is stored through ConfigSettings only after
							// every step has succeeded.
							ConfigSettings.SetInstance(Config.Current);
							return true;

						case ConfigFlowState.Canceled:
							return false;

						default:
							// Reached by any state not listed here that is still ordered at or
							// below Configured, for example Unauthenticated or Unregistered if the
							// enum places them that low.
							throw new ArgumentOutOfRangeException();
					}
					force = false;
				}
			}
			finally
			{
				// Runs on every exit: a normal return, an early false from a guard, or an
				// exception thrown by a step. This clears the indicator and releases the flag so a
				// later run can start.
				await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(ConfigureAsync)}");
				Interlocked.Exchange(ref _isConfiguring, 0);
			}
			// Reached when a step returns a state ordered after Configured, which ends the while
			// loop.
			return false;
		}

		/// <summary>
		/// Returns Canceled if the user cancels or the URL query returns null. Otherwise it returns
		/// Authenticate after the partitions have loaded.
		/// </summary>
		async Task<ConfigFlowState> SelectEnvironmentAsync()
		{
			string newEnvironmentName;
			// With a page factory, the modal page supplies the environment name. Without one, an
			// action sheet lists the keys of Config.ConfigInstances.
			if (this.EnvironmentSelectorPage != null)
            {
	            var page = await this.EnvironmentSelectorPage();
	            await PushModalAsync(page);
	            newEnvironmentName = await page.WaitForCompletionAsync();
            }
            else
            {
	            var envs = Config.ConfigInstances.Keys.ToArray();
	            newEnvironmentName = await HomePage.DisplayActionSheetOnMainThreadAsync("Choose Environment", "Cancel", null, envs);		
	        }

			// "Cancel" is the text of the action sheet's cancel button. A null or empty result
			// means the prompt was dismissed.
			if (string.IsNullOrEmpty(newEnvironmentName) || newEnvironmentName == "Cancel") return ConfigFlowState.Canceled;

			Config.Current = Config.ConfigInstances[newEnvironmentName];
			// The URLs are cleared before they are queried again, so the next checks use URLs from
			// this query only.
			Config.Current.ClearUrls();

			var ret = await Config.Current.QueryInstanceUrlsAsync(sender: HomePage, invokedFromConfigFlow: HomePage);
			if (ret == null) return ConfigFlowState.Canceled;

			// The partitions query runs on a worker thread, and the binding refresh goes back to
			// the main thread. The task is awaited, so authentication starts only after the
			// partitions are loaded.
			await Task.Run(async () =>
			{
				await Config.Current.QueryPartitionsAsync(page: HomePage);
				await XF.Device.InvokeOnMainThreadAsync(() => HomePage.RefreshBinding());
			});

			return ConfigFlowState.Authenticate;
		}

		async Task<ConfigFlowState> AuthenticateAsync()
		{
			// Fails first if basic device security is not met, and only then validates
			// authentication. Either failure cancels the flow.
			if (!await BiometricAuthenticator.VerifyBasicSecurity(HomePage, true)) return ConfigFlowState.Canceled;

			var authenticated = await Config.AuthTracker.ValidateAuthenticationAsync(HomePage, true);
			return authenticated ? ConfigFlowState.Register : ConfigFlowState.Canceled;
		}

		/// <summary>
		/// Loops until this device is the owner's device, or the user settles the conflict with
		/// another registered device. Every return pops the indicator pushed at its start. The only
		/// path that goes round again is a successful revoke of the other device, which queries the
		/// owner once more.
		/// </summary>
		async Task<ConfigFlowState> GetAndVerifyDeviceAndOwnerAsync(ConfigFlowState successState)
        {
			// These are local functions, so the labels read Owner when they are called, after the
			// latest owner query.
			string configDevice() => $"Config Device {Config.Current.DeviceId} {Config.Current.DeviceDescription}";
			string ownerDevice() => $"Owner Device {Config.Current.Owner?.DeviceId} {Config.Current.Owner?.DeviceDescription}";
			await WaitIndicator.PushAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}", @internal: false);

            while (true)
            {
				try
				{
					await Config.Current.QueryOwnerCredentialsAsync(sender: HomePage);
				}
                catch (GraphQLHttpRequestException gqlEx) when (gqlEx.StatusCode == HttpStatusCode.Unauthorized)
				{
					Config.AuthTracker = new AuthTracker();
					Config.AuthTracker.AssureSaved(nameof(ConfigFlow));
					await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
					return ConfigFlowState.Authenticate;
				}
				catch (Exception ex)
				{
					var msg =
						$"unhandled error ex: [{ex.Message}] received from {nameof(Config.Current.QueryOwnerCredentialsAsync)}";
					_logging.LogEvent(AppLogLevel.Error, msg);
					await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
					return ConfigFlowState.Unauthenticated;
				}

				if (Config.Current.Owner == null)
				{
					await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
					return ConfigFlowState.Unauthenticated;
				}

				// Succeeds when the owner's DeviceId equals this device's DeviceId, and also when
				// the owner has no DeviceId at all.
				if (Config.Current.Owner.DeviceId == Config.Current.DeviceId ||
				    Config.Current.Owner.DeviceId == null)
				{
					await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");

					return successState;
				}

				// The result of the action sheet is compared to these exact strings, so the texts
				// shown and the texts checked must stay the same.
				string localChoice = "Use Local Device (deauthorize other device)";
				string ownerChoice = "Use Other Device (deregister this device)";
				var action = await HomePage.DisplayActionSheetOnMainThreadAsync("Multi-Device Choice",
					null, null,
					new[]
					{
						localChoice,
						ownerChoice
					});

				// No cancel button is passed, so an empty or null result can only mean the sheet
				// was dismissed.
				if (string.IsNullOrEmpty(action))
				{
					await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
					return ConfigFlowState.Canceled;
				}

				if (action == ownerChoice)
				{
					var message =
						$"{ownerDevice()} is already authorized. Do you wish to un-register this {configDevice()}?";
					var continueWithReset = await HomePage.DisplayActionSheetOnMainThreadAsync(message, "No", null,
						"Yes");
					// Any answer other than "Yes", including dismissing the sheet, leaves both
					// devices as they are.
					if (continueWithReset != "Yes")
					{
						await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
						return ConfigFlowState.Unregistered;
					}

					try // need to unregister this device
					{
						// Passes this device's id for both arguments to unregister this device.
						await Config.Current.OwnerUnregisterDeviceAsync(Config.Current.DeviceId, Config.Current.DeviceId);
						await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
						return ConfigFlowState.Unregistered;
					}
					catch (Exception ex)
					{
						// The error text is shown as the cancel button of an action sheet titled
						// "Error". The step still ends as Unregistered.
						await HomePage.DisplayActionSheetOnMainThreadAsync("Error", ex.Message, "Ok");
						await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
						return ConfigFlowState.Unregistered;
					}
				}
				else
				{
					var message =
						$"{ownerDevice()} is already authorized. Do you wish to revoke that authorization and use this {configDevice()} instead?";
					var continueWithReset = await HomePage.DisplayActionSheetOnMainThreadAsync(message, "No", null,
						"Yes");
					if (continueWithReset != "Yes")
					{
						await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
						return ConfigFlowState.Unregistered;
					}

					try // need to unregister owner device then register
					{
						// Unregisters the owner's other device using this device's id. On success,
						// continue repeats the owner query. On the next pass the owner should
						// match this device or have no DeviceId, which ends the loop with
						// successState.
						await Config.Current.OwnerUnregisterDeviceAsync(Config.Current.Owner.DeviceId,
							Config.Current.DeviceId);
					}
					catch (Exception ex)
					{
						await HomePage.DisplayActionSheetOnMainThreadAsync("Error", ex.Message, "Ok");
						await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(GetAndVerifyDeviceAndOwnerAsync)}");
						return ConfigFlowState.Unregistered;
					}

					continue;
				}
			}
			throw new Exception("inconsistent multi-device handling");
        }

         /// <summary>
         /// Prompts for a tenant when forced or when none is selected. It then always loads the
         /// legal entities of the current partition, which SelectEntityAsync lists.
         /// </summary>
         async Task<ConfigFlowState> SelectTenantAsync(bool force)
         {
	         if (force || Config.Current.Partition == null)
	         {
		         await WaitIndicator.PushAsync($"{nameof(ConfigFlow)}.{nameof(SelectTenantAsync)}", false);
		         string newTenantKey;
		         try
		         {
			         if (this.TenantSelectorPage != null)
			         {
				         var page = await this.TenantSelectorPage();
                         await PushModalAsync(page);
				         newTenantKey = await page.WaitForCompletionAsync();
			         }
			         else
			         {
				         // Partitions whose Purpose is "Configuration" (any case) are left out of
				         // the tenant list.
				         var partitions = Config.Current.Partitions
					         .Where(p => !("Configuration".Equals(p.Purpose, StringComparison.OrdinalIgnoreCase)))
					         .Select(p => p.Key).ToArray();
				         newTenantKey = await this.HomePage.DisplayActionSheetOnMainThreadAsync("Choose Tenant", "Cancel", null, partitions);
			         }
		         }
		         finally
		         {
			         await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(SelectTenantAsync)}");
		         }
		         // The indicator is already popped by the finally block, so cancelling here leaves
		         // no entry pushed.
		         if (string.IsNullOrEmpty(newTenantKey) || newTenantKey == "Cancel") return ConfigFlowState.Canceled;
		         Config.Current.SetPartition(newTenantKey);
		         // The choice is applied to the live configuration and also saved as PartitionKey
		         // in ConfigSettings.
		         ConfigSettings.PartitionKey = newTenantKey;
	         }

	         // Runs even when no prompt was shown, so the entity list always matches the current
	         // partition before the next step.
	         await Task.Run(async () =>
	         {
		         await Config.Current.Partition.QueryLegalEntitiesAsync(page: HomePage);
		         await XF.Device.InvokeOnMainThreadAsync(() => HomePage.RefreshBinding());
	         });

	         return ConfigFlowState.Impersonate;
         }


         /// <summary>
         /// Prompts for a legal entity when forced or when the current partition has none selected.
         /// The chosen key is then saved as LegalEntityKey.
         /// </summary>
         async Task<ConfigFlowState> SelectEntityAsync(bool force)
         {
            if (force || Config.Current.Partition?.LegalEntity == null) {
	            await WaitIndicator.PushAsync($"{nameof(ConfigFlow)}.{nameof(SelectEntityAsync)}", false);
	            string newEntityKey;
	            try
	            {
		            if (this.EntitySelectorPage != null)
		            {
			            var page = await this.EntitySelectorPage();
                        await PushModalAsync(page);
			            newEntityKey = await page.WaitForCompletionAsync();
		            }
		            else
		            {
			            var legalEntities = Config.Current.Partition.LegalEntities.Select(ae => ae.Key).ToArray();
			            newEntityKey =
				            await HomePage.DisplayActionSheetOnMainThreadAsync("Choose " + Config.Current.Partition.Key + " Entity",
					            "Cancel", null, legalEntities);
		            }
	            }
	            finally
	            {
		            await WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(SelectEntityAsync)}");
	            }
	            if (string.IsNullOrEmpty(newEntityKey) || newEntityKey == "Cancel") return ConfigFlowState.Canceled;
	            var legalEntity = Config.Current.Partition.SetMember(newEntityKey);
	            // The entity's evidence set is loaded only if it has not been loaded yet, with the
	            // home page as the wait indicator.
	            if (legalEntity.DeviceAppEvidenceSet == null) await legalEntity.LoadDeviceAppEvidenceSetAsync(waitIndicator: (IWaitIndicator)HomePage);
	            ConfigSettings.LegalEntityKey = newEntityKey;
            }

			return ConfigFlowState.LocationServices;
		}

		/// <summary>
		/// Requests location permission only if it is not already granted. The flow goes on to
		/// ClockAccuracy even if the user refuses.
		/// </summary>
		async Task<ConfigFlowState> EnsureLocationServicesAsync()
		{
			var startingValue = this._geoLocationService.PermissionGranted;
			if (startingValue) return ConfigFlowState.ClockAccuracy;

			await this._geoLocationService.VerifyPermissionAsync();

			// The change event fires only when the permission actually changed, for example from
			// denied to granted during VerifyPermissionAsync.
			if (startingValue != this._geoLocationService.PermissionGranted)
				Config.OnChange(ConfigChangeType.LocationServicesPermissions);

			return ConfigFlowState.ClockAccuracy;
		}

		async Task<ConfigFlowState> MeasureClockAccuracyAsync()
		{
			// A LastSampleTime of default(DateTime) means no sample has been taken, so the
			// external time check runs once. Later runs skip it.
			if(this._clockAccuracyService.LastSampleTime == default(DateTime)) await this._clockAccuracyService.CheckExternalTimeAsync();
					
			return ConfigFlowState.Configured;
		}

		/// <summary>
		/// Dispatches to the main thread. On iOS 13 or later it first sets the page to FormSheet
		/// presentation, then pushes it modally on HomePage.
		/// </summary>
		Task PushModalAsync(Page page, bool animated = true)
		{
			return Device.InvokeOnMainThreadAsync(() => {
				if(XE.DeviceInfo.Platform == XE.DevicePlatform.iOS && XE.DeviceInfo.Version.Major >= 13)
					page.On<XF.PlatformConfiguration.iOS>().SetModalPresentationStyle(XF.PlatformConfiguration
						.iOSSpecific.UIModalPresentationStyle.FormSheet);
				return this.HomePage.Navigation.PushModalAsync(page, animated); 
			});
		}

		/// <summary>
		/// Returns OwnerVerification if the device is already registered or becomes registered
		/// here. Otherwise it returns Unregistered, or Canceled if the registration type prompt is
		/// cancelled.
		/// </summary>
		async Task<ConfigFlowState> RegisterAsync()
		{
			if (Config.Current.IsRegistered) return ConfigFlowState.OwnerVerification;

			var wi = (IWaitIndicator) HomePage;
			await  wi.WaitIndicator.PushAsync($"{nameof(ConfigFlow)}.{nameof(RegisterAsync)}", @internal: false);
            try
			{
				if (this.RegistrationPage != null)
				{
					var page = await this.RegistrationPage();
					page.SetProcessModalDataCallback(RegistrationPageCallbackAsync);
					await PushModalAsync(page);
					await page.WaitForCompletionAsync();
				}
				else
				{
					// The button texts include the device idiom, so they change from device to
					// device. The switch below therefore matches them by suffix, not by whole
					// text.
					var choice = await HomePage.DisplayActionSheetOnMainThreadAsync("Registration Type?", "Cancel", null, $"Register {XE.DeviceInfo.Idiom} to new User", $"Register {XE.DeviceInfo.Idiom} to existing User");

					IWaitForCompletion<Page> registrationPage;
					switch (choice)
					{

						case string emailString when emailString.EndsWith("new User"):
							{
								var page = await NewUserPage(null, null);
								page.SetProcessModalDataCallback(NewUserRegistrationPageCallbackAsync);
								registrationPage = page;
								break;
							}
						case string emailString when emailString.EndsWith("existing User"):
							{
								var page = await ExistingUserPage();
								page.SetProcessModalDataCallback(ExistingUserRegistrationPageCallbackAsync);
								registrationPage = page;
								break;
							}
						default:
							return ConfigFlowState.Canceled;
					}

					await PushModalAsync((Page)registrationPage);
					// The completed page can return a follow-up page to show next. If that page
					// accepts a callback, it gets the new-user callback before it is pushed.
					var nextPage = await registrationPage.WaitForCompletionAsync();
					if (nextPage != null)
					{
						if (nextPage is ISetCallBackWithWaitForCompletion<UserRegistrationInfo, bool> setNewUserCallbackPage)
							setNewUserCallbackPage.SetProcessModalDataCallback(NewUserRegistrationPageCallbackAsync);
						await PushModalAsync(nextPage);
						await ((IWaitForCompletion<Page>)nextPage).WaitForCompletionAsync();
					}
				}
			}
			finally
			{
				// The indicator is popped normally if registration succeeded, and through
				// PopDeferredAsync if it did not.
				if (Config.IsRegistered) await wi.WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(RegisterAsync)}");
				else await wi.WaitIndicator.PopDeferredAsync($"{nameof(ConfigFlow)}.{nameof(RegisterAsync)}");
			}
			// ReSharper disable once ConvertIfStatementToReturnStatement
			if (Config.IsRegistered) Config.OnChange(ConfigChangeType.DeviceRegistration);
			return Config.IsRegistered ? ConfigFlowState.OwnerVerification : ConfigFlowState.Unregistered;
		}

        /// <summary>
        /// A form with only an email, and maybe a phone, is treated as an existing user: phase 1
        /// runs, then the email challenge. Any other form registers a new user.
        /// </summary>
        async Task<RegistrationResult> RegistrationPageCallbackAsync(Page page,
	        UserRegistrationInfo userInfo)
        {
	        if (userInfo.OnlyHasEmailAndMaybePhone)
	        {
		        var (phase1Ok, registerResponse) =
			        await ExistingUserRegistrationPagePhase1Async(page, userInfo);
		        if (!phase1Ok) return RegistrationResult.Cancel;

		        // "Try Again" returns Cancel and keeps the page open. Cancelling or dismissing
		        // pops the modal first. "New User" returns UseNew for the page to handle.
		        if (!registerResponse.EmailExists)
		        {
			        var action = await page.DisplayActionSheetOnMainThreadAsync("Unknown Email", "Cancel",
				        null, "Try Again", "New User");
			        switch (action)
			        {
						case "Try Again":
							return RegistrationResult.Cancel;

						case "New User":
							return RegistrationResult.UseNew;

                        default:
							await page.Navigation.PopModalAsync();
							return RegistrationResult.Cancel;
			        }
		        }

		        var success = await UserRegistrationEmailChallengeAsync(page, userInfo.Email, registerResponse);
		        return success ? RegistrationResult.Success : RegistrationResult.Failure;
	        }


	        var registered = await this.NewUserRegistrationPageCallbackAsync(page, userInfo);
	        return registered ? RegistrationResult.Success : RegistrationResult.Failure;
        }

        /// <summary>
        /// Checks the required fields, creates signing keys, and builds the JSON to sign. It then
        /// encrypts the vendor id and the email with the app public key, signs with the app private
        /// key, and sends registerNew. On success it runs the email challenge.
        /// </summary>
        async Task<bool> NewUserRegistrationPageCallbackAsync(Page page, UserRegistrationInfo userInfo)
		{
			GraphQLResponse<ResponseModel<RegisterResponse>> graphQlRegisterResponse = null;
			var wi = page as IWaitIndicator ?? throw new ArgumentException("The page of type " + page.GetType().FullName + " must implement IWaitIndicator");
			await wi.WaitIndicator.PushAsync($"{nameof(ConfigFlow)}.{nameof(NewUserRegistrationPageCallbackAsync)}", true);
			var appInfo = AppInfo.This;
			DeviceInfo deviceInfo = await DeviceInfo.GetDeviceInfoAsync();
			deviceInfo.PhoneNumber = userInfo.SmsPhoneNumber;
			// The plain email is kept here, because userInfo.Email is replaced by its encrypted
			// form below and the email challenge needs the plain address.
			var emailAddress = userInfo.Email;
			if ( string.IsNullOrWhiteSpace(emailAddress)) throw new ArgumentException("Email is required");
			if(string.IsNullOrWhiteSpace(userInfo.FamilyName)) throw new ArgumentException("FamilyName is required");
			if(string.IsNullOrWhiteSpace(userInfo.GivenName)) throw new ArgumentException("GivenName is required");
			var pubKeyXml = Config.Current.CreateSigningKeys();

			var signInfo = new JObject
			{
				["appInfo"] = JToken.FromObject(appInfo),
				["userInfo"] = JToken.FromObject(userInfo),
				["deviceInfo"] = JToken.FromObject(deviceInfo),
				["publicKey"] = pubKeyXml
			};

			// The JSON is serialized before the fields are encrypted, so the signature covers the
			// plain vendor id and email. The mutation then sends the encrypted values.
			var signInfoStr = signInfo.ToString(Formatting.None);
			
			try
			{

				using (var rsaEncrypter = RsaUtil.CreateFromXmlKey(Config.Current.AppPublicKey))
				{
					deviceInfo.VendorId = RsaUtil.Encrypt(rsaEncrypter, deviceInfo.VendorId);
					userInfo.Email = RsaUtil.Encrypt(rsaEncrypter, userInfo.Email);
					using (var rsaSigner = RsaUtil.CreateFromXmlKey(Config.Current.AppPrivateKey))
					{
						var signature = RsaUtil.Sign(rsaSigner, signInfoStr);
						var vars = new
						{
							appInfo, deviceInfo, userInfo, pubKeyXml, signature
						};
						var command =
							@"mutation Register($appInfo: AppInfoInput! $deviceInfo: DeviceInfoInput! $userInfo: UserRegistrationInfoInput! $pubKeyXml: String $signature: String!)" + 
							"{" + 
							"model:registerNew(appInfo:$appInfo deviceInfo:$deviceInfo userInfo:$userInfo devicePublicKey:$pubKeyXml signature:$signature)" +
							"{emailChallengeNonce deviceId deviceKey}}";
						graphQlRegisterResponse = await GraphQLUtil.SendMutationAsync<ResponseModel<RegisterResponse>>(
							Config.Current.DeviceManagerUrl, command, vars);
					}
				}
			}
			catch (Exception ex)
			{
					// Exceptions are only logged. graphQlRegisterResponse stays null, which leads
					// to the "Communication Failure" alert below.
					_logging.LogEvent(AppLogLevel.Fatal, $"{GetType().Name}.{nameof(NewUserRegistrationPageCallbackAsync)} {ex}");
			}
			finally
			{
				await wi.WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(NewUserRegistrationPageCallbackAsync)}");
			}

			if (graphQlRegisterResponse == null)
			{
                await page.DisplayAlertOnMainThreadAsync("Communication Failure",
                        $"An unexpected failure occurred in the first phase of registration.  Please try again later.","ok");
				return false;
            }
			if (graphQlRegisterResponse.HasErrors())
			{
				await page.DisplayAlertOnMainThreadAsync("RegisterNew Error",
					$"{graphQlRegisterResponse.Errors[0].Message}", "ok");
				return false;
			}
			var registerResponse = graphQlRegisterResponse.Data.Model;
            return await UserRegistrationEmailChallengeAsync(page, emailAddress, registerResponse);

		}

		// returns success
		async Task<bool> ExistingUserRegistrationPageCallbackAsync(Page page,
			UserRegistrationInfo userInfo)
		{
			// If the email is unknown and the user picks "New User", the current modal is swapped,
			// without animation, for a new-user page filled in with the email and phone. That
			// page's callback finishes registration, so this method returns false.
			var (phase1Ok, registerResponse) =
				await ExistingUserRegistrationPagePhase1Async(page, userInfo);
			if (!phase1Ok) return false;
			if (!registerResponse.EmailExists)
			{
				var action = await page.DisplayActionSheetOnMainThreadAsync("Unknown Email", "Cancel",
					null, "Try Again", "New User");
				switch (action)
				{

					case "Try Again":
						return false;
					case "New User":
						break;
					default:
						await page.Navigation.PopModalAsync();
						return false;
				}

				var newUserPage = await NewUserPage(userInfo.Email, userInfo.SmsPhoneNumber);
				if(newUserPage is ISetCallBackWithWaitForCompletion<UserRegistrationInfo, bool> setNewUserCallbackPage)
					setNewUserCallbackPage.SetProcessModalDataCallback(NewUserRegistrationPageCallbackAsync);
				await page.Navigation.PopModalAsync(false);
				await PushModalAsync(newUserPage, false);
				return false;
			}
			return await UserRegistrationEmailChallengeAsync(page, userInfo.Email, registerResponse);
		}

		/// <summary>
		/// Same sequence as the new-user registration, but it signs and sends only the email, not
		/// the full user info. The encrypted email goes into a separate variable, so userInfo.Email
		/// stays plain for the email challenge that follows.
		/// </summary>
		async Task<(bool ok, RegisterResponse registerResponse)> ExistingUserRegistrationPagePhase1Async(Page page, UserRegistrationInfo userInfo)
		{
			GraphQLResponse<ResponseModel<RegisterResponse>> graphQlRegisterResponse = null;
			var wi = page as IWaitIndicator ?? throw new ArgumentException("The page of type " + page.GetType().FullName + " must implement IWaitIndicator");
			await wi.WaitIndicator.PushAsync($"{nameof(ConfigFlow)}.{nameof(ExistingUserRegistrationPagePhase1Async)}", true);
			var appInfo = AppInfo.This;
			DeviceInfo deviceInfo = await DeviceInfo.GetDeviceInfoAsync();
			deviceInfo.PhoneNumber = userInfo.SmsPhoneNumber;
			if ( string.IsNullOrWhiteSpace(userInfo.Email)) throw new ArgumentException("Email is required");

			var pubKeyXml = Config.Current.CreateSigningKeys();

			var signInfo = new JObject
			{
				["appInfo"] = JToken.FromObject(appInfo),
				["emailAddress"] = userInfo.Email,
				["deviceInfo"] = JToken.FromObject(deviceInfo),
				["publicKey"] = pubKeyXml
			};

			var signInfoStr = signInfo.ToString(Formatting.None);

			try
			{

				using (var rsaEncrypter = RsaUtil.CreateFromXmlKey(Config.Current.AppPublicKey))
				{
					deviceInfo.VendorId = RsaUtil.Encrypt(rsaEncrypter, deviceInfo.VendorId);
					var encryptedEmailAddress = RsaUtil.Encrypt(rsaEncrypter, userInfo.Email);
					using (var rsaSigner = RsaUtil.CreateFromXmlKey(Config.Current.AppPrivateKey))
					{
						var signature = RsaUtil.Sign(rsaSigner, signInfoStr);
						var vars = new
						{
							appInfo, deviceInfo, emailAddress = encryptedEmailAddress, pubKeyXml, signature
						};
						var command =
							@"mutation Register($appInfo: AppInfoInput! $emailAddress: String! $deviceInfo: DeviceInfoInput! $pubKeyXml: String $signature: String!){model:registerExisting(appInfo:$appInfo emailAddress:$emailAddress deviceInfo:$deviceInfo devicePublicKey:$pubKeyXml signature:$signature){emailExists emailChallengeNonce deviceId deviceKey}}";
						graphQlRegisterResponse = await GraphQLUtil.SendMutationAsync<ResponseModel<RegisterResponse>>(
							Config.Current.DeviceManagerUrl, command, vars);
					}
				}
			}
			catch (Exception ex)
			{
				_logging.LogEvent(AppLogLevel.Fatal, $"{GetType().Name}.{nameof(ExistingUserRegistrationPagePhase1Async)} {ex}");
			}
			finally
			{
				await wi.WaitIndicator.PopAsync($"{nameof(ConfigFlow)}.{nameof(ExistingUserRegistrationPagePhase1Async)}");
			}

			// Returns (false, null) on a communication failure or a server error. Callers must
			// check ok before reading registerResponse.
			if (graphQlRegisterResponse == null)
			{
                await page.DisplayAlertOnMainThreadAsync("Communication Failure",
                        $"An unexpected failure occurred in the first phase of registration.  Please try again later.","ok");
				return (false, null);
			}
			if (graphQlRegisterResponse.HasErrors())
			{
				await page.DisplayAlertOnMainThreadAsync("RegisterExisting Error",
					$"{graphQlRegisterResponse.Errors[0].Message}", "ok");
				return (false, null);
			}
			return (true, graphQlRegisterResponse.Data.Model);
		}

		// returns success
		async Task<bool> UserRegistrationEmailChallengeAsync(Page page, string emailAddress,
			RegisterResponse registerResponse)
		{
			// A null nonce means there is nothing to answer, so the challenge counts as failed.
			// Otherwise success depends on EmailChallenge. The page must implement IWaitIndicator,
			// which the callers check earlier.
			var emailChallengeNonce = registerResponse.EmailChallengeNonce;
			if (emailChallengeNonce != null)
			{
				if (await EmailChallenge.ProcessEmailChallengeAsync(page, (page as IWaitIndicator).WaitIndicator, emailAddress,
					emailChallengeNonce)) return true;
			}
			return false;
		}
		/// <summary>
		/// Looks for the signed terms property in the "User Specific Evidence" set and compares its
		/// configured DocHash with the hash the user last accepted. If they match, or no evidence
		/// sets exist, the terms are accepted without a prompt. Otherwise the user reviews the
		/// document, and the new acceptance is persisted, uploaded and attached to the user's
		/// identity.
		/// </summary>
		async Task<ConfigFlowState> VerifyTermsOfUseAsync(ConfigFlowState successState) {
			var userIdentity = Config.Current.UserIdentity;
			if(userIdentity == null) return ConfigFlowState.Canceled;
			var userDeviceAppEvidenceSetConfig = Config.Current.UserDeviceAppEvidenceSetConfig;
			var userSpecificEvidenceSet = userDeviceAppEvidenceSetConfig.DeviceAppEvidenceSet;
			if (userSpecificEvidenceSet == null || !userSpecificEvidenceSet.HasEvidenceSets)
            {
				// With no user-specific evidence sets, "n/a" is recorded as accepted at the
				// current UTC time.
				return AcceptDocHash("n/a", DateTime.UtcNow, successState);
			}
			var evidenceSetConfig = userSpecificEvidenceSet.EvidenceSets.Find(e =>
				"User Specific Evidence".Equals(e.EvidenceSet.Name, StringComparison.OrdinalIgnoreCase));
			if (evidenceSetConfig == null)
			{
				await HomePage.DisplayAlert("App Configuration Error", 
					"This app is not completely configured for verifying Terms Of Use.  The App Configuration Partition does not have a \"User Specific Evidence\" EvidenceSet.  This must be fixed by an administrator before continuing.",
					"Ok");
				return ConfigFlowState.Canceled;
			}
			// The property must match both its key and its type, ignoring case. A property with
			// the right key but a different type fails this check.
			var propertyConfigIndex = evidenceSetConfig.EvidenceSet.Properties.FindIndex(p =>
				p.EvidenceProperty.Key.Equals("SbMobileUserAgreement",
					StringComparison.OrdinalIgnoreCase) && p.EvidenceProperty.PropertyType.Equals("Html_Static_Doc_Signature", StringComparison.OrdinalIgnoreCase));
			if (propertyConfigIndex < 0)
			{
				await HomePage.DisplayAlert("App Configuration Error", 
					"This app is not completely configured for verifying Terms Of Use.  The App Configuration Partition's \"User Specific Evidence\" EvidenceSet does not have a \"User Terms and Conditions\" EvidenceProperty which is a HtmlStaticDocSignature configuration.  This must be fixed by an administrator before continuing.",
					"Ok");
				return ConfigFlowState.Canceled;
			}
			var propertyConfig = evidenceSetConfig.EvidenceSet.Properties[propertyConfigIndex];
			var htmlStaticDocSignature = (EvidencePropertyHtmlStaticDocSignature)propertyConfig.EvidenceProperty;
			var docHash = htmlStaticDocSignature.DocHash; // this is the configured doc hash

			// Evidence is sorted newest first, so Find returns the latest terms capture. The type
			// is matched ignoring case, so the "USER_TERMS_AND_CONDITIONS" value stored below is
			// found here.
			var cachedEvidence = userIdentity.Evidences?.OrderByDescending(e => e.CaptureTime)
				.ToList().Find(e => "user_terms_and_conditions".Equals(e.Type, StringComparison.OrdinalIgnoreCase));
			string acceptedDocHash = null;
			if (cachedEvidence != null)
			{
				acceptedDocHash = GetCachedTermsOfUseDocHash(cachedEvidence.CachedValue); // this is from the previous capture of user_terms_and_conditions
				// Ordinal, case-sensitive comparison. Only an exact match of the configured hash
				// skips the review.
				if (docHash.Equals(acceptedDocHash, StringComparison.Ordinal))
				{
					return AcceptDocHash(acceptedDocHash, cachedEvidence.CaptureTime, successState);
				}
			}

			var ok = await HomePage.DisplayAlert("Terms of Use review needed",
					"An updated 'Terms of Use' must be reviewed and accepted in order to continue.  Review now?",
					"Yes", "No");
			// Answering "No" returns successState without calling AcceptTermsOfUse, so the flow
			// goes on with no new acceptance recorded.
			if (!ok)
			{
				return successState;
			}

			var certaintyComponent = new JObject {["State"] = "ModelUnknown"};
			// Adds an entry to the configured property's own CertaintyComponents list before it is
			// interpreted, so each review adds one more entry to that list.
			htmlStaticDocSignature.CertaintyComponents.Add(certaintyComponent);

			var interpreter = new JsonEvidenceInterpreterService();
			var json = interpreter.GetEvidenceEntryValue(htmlStaticDocSignature);

			var captureResultJson = await EvidenceCapture.CaptureDataAsync(HomePage, evidenceSetConfig, json);

			// A null capture result means the capture produced no data, and the flow is cancelled.
			if (captureResultJson == null) return ConfigFlowState.Canceled;
			acceptedDocHash = GetCachedTermsOfUseDocHash(captureResultJson);
			// Persists only if the captured hash equals the configured one. Any other hash returns
			// Canceled.
			if (docHash.Equals(acceptedDocHash, StringComparison.Ordinal))
			{
				// ReSharper disable once UseAwaitUsing
				using (var evidenceSetPersister = new EvidencePersister(userDeviceAppEvidenceSetConfig, evidenceSetConfig))
				{
					// One slot per property in the evidence set. Only the terms property's slot
					// gets the accepted hash, and the other slots stay null.
					var cachedValues = new string[evidenceSetConfig.EvidenceSet.Properties.Count];
					cachedValues[propertyConfigIndex] = acceptedDocHash;
					var captureData = await evidenceSetPersister.PersistCapturedEvidenceContentAsync(cachedValues);

					var evidenceUploader = DependencyService.Get<IEvidenceUploaderService>();
					// The captured folder is uploaded, and the id returned is converted to Base64
					// for the evidence record.
					var deviceEvidenceIdBase64 =
						IdUtils.ToBase64Id(await evidenceUploader.UploadCapturedEvidenceFolderAsync(evidenceSetPersister
							.CaptureFolderPath));

					var evidence = new _UserIdentityEvidence() {
						Type = "USER_TERMS_AND_CONDITIONS",
						DeviceEvidenceId = deviceEvidenceIdBase64,
						CachedValue = acceptedDocHash,
						CaptureTime = captureData.captureTime
					};
					// The new evidence is added to the user identity by its Id, so a later run can
					// find it in the cached evidence.
					await _UserIdentity.AddEvidenceAsync(userIdentity.Id, evidence);

					return AcceptDocHash(acceptedDocHash, evidence.CaptureTime, successState);
				}
			}

			return ConfigFlowState.Canceled;
		}

		/// <summary>
		/// Returns the DocHash field when the cached value is a JSON object, and otherwise the
		/// string itself. For example, {"DocHash":"abc"} and "abc" both give "abc". json must not
		/// be null.
		/// </summary>
		static string GetCachedTermsOfUseDocHash(string json)
		{
			if (json.StartsWith('{'))
			{
				var jo = (JObject) JsonConvert.DeserializeObject(json);
				return jo["DocHash"].Value<string>();
			}
			else return json;
		}

		/// <summary>
		/// Records the accepted hash and capture time on Config.Current, then passes successState
		/// through so callers can return it directly.
		/// </summary>
		ConfigFlowState AcceptDocHash (string acceptedDocHash, DateTime captureTime,
			ConfigFlowState successState)
		{
			Config.Current.AcceptTermsOfUse(acceptedDocHash, captureTime);
			return successState;
		}
	}
}
