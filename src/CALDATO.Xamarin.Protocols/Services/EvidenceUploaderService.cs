using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Protocols;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Forms;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;

[assembly: Dependency(typeof(CALDATO.Xamarin.Protocols.Services.EvidenceUploaderService))]

namespace CALDATO.Xamarin.Protocols.Services
{
	/// <summary>
	/// Uploads each evidence folder queued under Config.Current.EvidencePath. A folder holds
	/// Properties.json and the photo and signature files it names, and the folder is deleted once
	/// its record is uploaded.
	/// </summary>
	public class EvidenceUploaderService : IEvidenceUploaderService
	{
		private readonly ILogging _logging;
		private IEvidenceSetCache _evidenceSetCache;
		public int QueueDepth { get; private set; }
		public string AndroidPictureCleanupFolder { get; set; }
		public bool IsSafeToCleanUp { get; set; } = true;

		public EvidenceUploaderService()
		{
			_logging = DependencyService.Get<ILogging>();
			_evidenceSetCache = DependencyService.Get<IEvidenceSetCache>();
		}

		public int GetQueueDepth()
		{
			// Every subdirectory counts toward the depth, whether or not it holds Properties.json.
			QueueDepth = Directory.GetDirectories(Config.Current.EvidencePath).Length;

			return QueueDepth;
		}

		public async Task UploadEvidenceFoldersAsync()
		{
			// Mostly this will just be one folder, but upload evidence in order of directory name (timestamp)

			string[] evidence = Directory.GetDirectories(Config.Current.EvidencePath);
			// All paths share the same parent, so sorting full paths orders the folders by name.
			List<string> dirs = evidence.OrderBy(filePath => filePath).ToList();

			foreach (var dir in dirs)
			{
				// Folders are awaited one at a time. An exception in one folder stops the
				// remaining folders and skips the picture cleanup below.
				await UploadCapturedEvidenceFolderAsync(dir);
			}

			// cleanup extra pictures.
			if (AndroidPictureCleanupFolder != null && IsSafeToCleanUp)
			{
				string[] pictureDirectories = Directory.GetDirectories(AndroidPictureCleanupFolder);
				foreach (string directory in pictureDirectories)
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(directory);
					// Only subfolders whose names start with the configured prefix are removed,
					// together with their contents.
					if (directoryInfo.Name.StartsWith(Config.Current.AndroidPictureCleanupDirectoryPrefix))
						Directory.Delete(directory, true);
				}
			}
		}

		/// <summary>
		/// Returns null when the folder has no Properties.json. The folder is still deleted and the
		/// change is still raised.
		/// </summary>
		public async Task<string> UploadCapturedEvidenceFolderAsync(string dir)
		{
			string deviceEvidenceId = null;
			string propFilePath = Path.Combine(dir, "Properties.json");
					
			if (File.Exists(propFilePath))
			{
				string content;
				using (StreamReader fileStream = File.OpenText(propFilePath))
				{
					content = await fileStream.ReadToEndAsync();
				}
				var deviceEvidenceContent = JsonConvert.DeserializeObject<_DeviceEvidenceContent>(content, JsonUtil.DefaultSerializerSettings);

				// The Evidence Set Config time is the effective time that the evidence was captured
				EvidenceSetAsOf evidenceSetAsOf = await _evidenceSetCache.GetEvidenceSetAsync(deviceEvidenceContent.EvidenceSetId, deviceEvidenceContent.ConfigTime);
				
				EvidenceSet evidenceSet = evidenceSetAsOf.EvidenceSet;
				// Items runs in step with evidenceSet.Properties, so item i belongs to property i.
				// Items needs at least as many entries as Properties.
				for (int i = 0; i < evidenceSet.Properties.Count; i++)
				{
					EvidencePropertyConfig prop = evidenceSet.Properties[i];

					string fileName;  // fileName may be null, in which case skip it.

					JObject props;

					switch (prop.EvidenceProperty.PropertyType.ToLower())
					{
						case "photo":
							fileName = deviceEvidenceContent.Items[i];
							if (fileName != null) // hide photos are warned if empty, so they are uploaded as a null file name
							{
								deviceEvidenceContent.Items[i] = await UploadDocumentAsync(dir, prop, fileName, "Photo");
								
								// Properties.json is rewritten before the local file is deleted. A
								// rerun then finds the store hash, and UploadDocumentAsync sees no
								// file by that name and keeps the hash instead of uploading again.
								await UpdatePropertiesFileAsync(propFilePath, deviceEvidenceContent);

								File.Delete(Path.Combine(dir, fileName));
							}
						break;

						case "signature":
							string serializedItem = deviceEvidenceContent.Items[i];
							// An empty signature is left as it is and the loop moves on to the
							// next property.
							if (string.IsNullOrEmpty(serializedItem))
								continue;

							props = JObject.Parse(deviceEvidenceContent.Items[i]);
							// Until it is uploaded, Hash holds the local file name. After upload
							// it holds the document store hash.
							fileName = props["Hash"]?.Value<string>();
							if (fileName != null)
							{
								// Once the file name is uploaded to the Doc store, the newId is used going forward.
								props["Hash"] = await UploadDocumentAsync(dir, prop, fileName, "Signature");
								deviceEvidenceContent.Items[i] = JsonConvert.SerializeObject(props, JsonUtil.DefaultSerializerSettings);

								await UpdatePropertiesFileAsync(propFilePath, deviceEvidenceContent);

								File.Delete(Path.Combine(dir, fileName));
							}
						break;
					}
				}

				// Runs only after every photo and signature item holds a store hash, or holds a
				// name whose file was not found.
				deviceEvidenceId = await _DeviceEvidenceContent.UploadDeviceEvidenceAsync(deviceEvidenceContent);

				File.Delete(propFilePath);
				_logging.LogEvent(AppLogLevel.Debug, $"{GetType().Name}.UploadCapturedEvidenceFolder {propFilePath} uploaded with an id of {deviceEvidenceId}");
			}

			// Removes the whole folder, including any file that no property referenced.
			Directory.Delete(dir, true);

			Config.OnChange(ConfigChangeType.EvidenceUploaded);

			return deviceEvidenceId;
		}


		/// <summary>
		/// Returns the store hash. If no such file exists in dir, fileName comes back unchanged, so
		/// an item that was already uploaded passes through untouched.
		/// </summary>
		private async Task<string> UploadDocumentAsync(string dir, EvidencePropertyConfig propertyConfig, string fileName, string documentType)
		{
			var filePath = Path.Combine(dir, fileName);
			
			if (File.Exists(filePath))
			{
				// jpg images are 40-50k.  A mm tk2 device plus all ios devices allow for gallon sized jug pictures.
				// mm tk2 android allows for sub gallon jugs.  But may change in the future.
				// assertion ... all jpg files can be uploaded together (heterogenous across the entire system) or not at all.
				// Question ... is this insecure and do we need to inspect more robusly.
				// readAsync() from a begin/end or callback style, doesn't buid an internal memory stream,
				// It uses an explicitly handed memory buffer. But buffer.length(), as observered on an x64 simulated 
				// platform isn't = the actual file length.  buffer.length = 82138, but fileStream.length = 76547.

				FileStream fileStream = File.OpenRead(filePath);
				byte[] photoBytes;
				try
				{
					photoBytes = new byte[fileStream.Length];
					await fileStream.ReadAsync(photoBytes, 0, (int) fileStream.Length);
				}
				finally
				{
					if (fileStream != null) await fileStream.DisposeAsync();
				}

				// Base64 adds about a third: a 76,547-byte file becomes 102,064 characters,
				// because 25,516 groups of 3 bytes each give 4 characters.
				string photoB64 = Convert.ToBase64String(photoBytes, 0, photoBytes.Length);

				// Manually construct every request because we introduced backwards compatibility
				// by modifying the Doc Store mutation's non-null doc type to Null = Signature.
				// Can be removed in a later release or be replaced with the Doc Store assembly.
				string command = "mutation{storeBase64EncodedDocument(originalName:" + JsonConvert.ToString(fileName) + " documentType:\"" + documentType + "\" contentBase64:\"" + photoB64 + "\"){id hash}}";
				var response = await Config.Current.SendMutationAsync(Config.Current.DocumentStoreUrl, Jwt.Standard, command, null, 100_000);
				Console.WriteLine($"doc id = {((dynamic)response.Data).storeBase64EncodedDocument.id}");
				return ((dynamic)response.Data).storeBase64EncodedDocument.hash;
			}
			return fileName;

		}

		private async Task UpdatePropertiesFileAsync(string propFilePath, _DeviceEvidenceContent deviceEvidenceContent)
		{
			string jsonContent = JsonConvert.SerializeObject(deviceEvidenceContent, JsonUtil.DefaultSerializerSettings);
			// CreateText truncates the file, so the whole record is replaced on each call.
			StreamWriter fileStream = File.CreateText(propFilePath);
			try
			{
				await fileStream.WriteAsync(jsonContent);
				fileStream.Close();
			}
			finally
			{
				if (fileStream != null) await fileStream.DisposeAsync();
			}

			// Exclude the properties files from the iOS backup (iTunes or iCloud)
			DependencyService.Get<IFileService>().SetSkipBackup(propFilePath, true);
		}



	}
}
