using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Protocols;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;

namespace CALDATO.Xamarin.Protocols.Services
{
	/// <summary>
	/// Scans a QR code of the form tunnel id, comma, instance name. The scan is accepted only when
	/// the name matches this config instance, and the id is then left in TunnelId.
	/// </summary>
	public class TunnelScanService : CodeScannerService
	{
		ConfigInstance _configInstance;
		public string TunnelId { get; private set; }

		// ScannerImpl pragmatic default ... outside of testing automatically choose the right scanner for the platform
		public TunnelScanService(Page page, ConfigInstance configInstance) : this(global::Xamarin.Essentials.DeviceInfo.Platform == global::Xamarin.Essentials.DevicePlatform.iOS ? ScannerImpl.iOSFenmetroNative : ScannerImpl.ZebraCrossing, page, configInstance)
		{
		}

		public TunnelScanService(ScannerImpl scannerImpl, Page page, ConfigInstance configInstance) : 
			base(scannerImpl, 
				 new List<BarcodeFormat>() {BarcodeFormat.QR_CODE}, page, false, 
				 null)
		{
			// For HandleScanResultAsync to hook back up callers
			base.HandleScanResultAsync = HandleScanResultAsync;
			_configInstance = configInstance;
		}

		protected override async Task ScanAVCaptureAsync()
		{
			// Both flags are reset so that a freshly opened page handles its first result.
			_throttleScan = false;
			RestartScan = false;

			Console.WriteLine("Scanning ACapture pushed");

			CALDATO.Xamarin.Common.Pages.AVScannerPage scanPage = new Common.Pages.AVScannerPage(null, this);
			scanPage.TopText.Text = "Hold this phone up to the Tunnel QR Code";
			scanPage.ScannerView.OnScanResult += (result) =>
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					// Each result queues its own main-thread handler. The flag drops results that
					// arrive while one is still being handled.
					if (_throttleScan)
						return;

					_throttleScan = true;

					await HandleScanResultAsync(result);

					// Scanning stops after a result unless the handler asked for a restart. In
					// that case the flag is released so the next result is handled.
					if (!RestartScan)
						scanPage.ScannerView.IsScanning = false;
					else
						_throttleScan = false;


				});
			};

			scanPage.ScannerView.IsScanning = true;
			await NavigationUtils.PushAsync(Page.Navigation, scanPage, true, Modal);
		}

		protected override async Task ScanZXingAsync()
		{
			Console.WriteLine("Scanning ZXing pushed");

			// modify scanner to support tunnel codes
			Common.Helpers.ScannerOverlay scannerOverlay = new Common.Helpers.ScannerOverlay();
			scannerOverlay.TopText = "Hold this phone up to the Tunnel QR Code";
			scannerOverlay.BottomText = "Scanning will happen automatically";

			ZXing.Mobile.MobileBarcodeScanningOptions options = new ZXing.Mobile.MobileBarcodeScanningOptions();

			var scanPage = new CALDATO.Xamarin.Common.Pages.NavScannerPage(options, this, null, scannerOverlay);

			scanPage.OnScanResult += (result) =>
			{
				// Stop analysis in case the cost of navigation drives the CPU too hot and we want to navigate again
				// Must be set by the new scan page's configuration logic.
				scanPage.IsScanning = false;

				Device.BeginInvokeOnMainThread(async () =>
				{
					// This path has no throttle. Scanning is switched off in the event itself,
					// before the hop to the main thread.
					scanPage.PauseAnalysis();
					Console.WriteLine("Scanner Paused");
					Console.WriteLine(result.Text);

					await HandleScanResultAsync(result);
				});
			};

			scanPage.IsScanning = true;
			await NavigationUtils.PushAsync(Page.Navigation, scanPage, true, Modal);
		}

		/// <summary>
		/// Handle a scan for any purpose
		/// 
		/// Caller doesn't know which purpose, but filters can be applied, but then the app can't
		/// be repurposed for other scan events, if needed in the future.
		/// </summary>
		private async Task HandleScanResultAsync(Result result)
		{
			string qrCode = result.Text;
			if (qrCode != null)
			{
				//// Analyze the scan and navigate if valid
				Console.WriteLine($"Scanned Tunnel QrCode: {qrCode}");

				var hapticFeedback = DependencyService.Get<IHapticFeedbackService>();
				try
				{
					string tunnelId = StringUtils.Head(qrCode, ",");
					string instanceName = StringUtils.Tail(qrCode, ",");

					// Case-sensitive. A scanned name "Lab" matches an instance named "Lab", "Lab
					// Tunnel" or "Lab - Tunnel".
					bool match = _configInstance.InstanceName.Equals(instanceName) || _configInstance.InstanceName.Equals($"{instanceName} Tunnel") || _configInstance.InstanceName.Equals($"{instanceName} - Tunnel");
					if (match)
					{
						await MainThread.InvokeOnMainThreadAsync(async () =>
						{
							await hapticFeedback.ScanSuccessFeedbackAsync();
						});

						// Set only on a match and before the page is popped, so callers see it
						// once the scanner closes. On a mismatch the earlier value is kept.
						TunnelId = tunnelId;
						await MainThread.InvokeOnMainThreadAsync<Page>(async () =>
						{
							return await NavigationUtils.PopAsync(Page.Navigation, true, Modal);
						});
					}
					else
						await ReportScanErrorAndHandleResponse("Scan Error", "Invalid tunnel scan.  Do you want to try again?", "Try Again", "Cancel");
				}
				catch (Exception ex)
				{
					_logging.LogException(ex, true, $"{this.GetType().Name}.HandleScanResultAsync {ex.Message}", ex.ExDict().Include("qrCode", qrCode));
					await ReportScanErrorAndHandleResponse("Scan Error", "Invalid tunnel scan.  Do you want to try again?", "Try Again", "Cancel");
				}
			}
			else
			{
				_logging.LogEvent(AppLogLevel.Trace, $"{this.GetType().Name}.HandleScanResultAsync QR-code was null ... should be impossible");
				// A null text cancels the scan instead of offering a retry.
				await CancelScanAsync();
			}
		}

	}
}
