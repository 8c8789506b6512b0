using CALDATO.Xamarin.Common;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using static CALDATO.Xamarin.Common.Utils.JsonUtil;

namespace CALDATO.Xamarin.Protocols.Services
{
	/// <summary>
	/// Provide access to LegalEntity record
	/// Keep LegalEntity in sync in Config and ConfigSettings
	/// </summary>
	public class PartitionInfo : _Partition
	{
		public ConfigInstance ConfigInstance;
		public List<_LegalEntity> LegalEntities;
		public _LegalEntity LegalEntity;
		public PartitionInfo(ConfigInstance configInstance, JToken jObj) : base(jObj)
		{
			ConfigInstance = configInstance;
		}

		public async Task QueryLegalEntitiesAsync(Page page)
		{
			IWaitIndicator waitIndicator = page as IWaitIndicator;

			waitIndicator?.WaitIndicator.PushDeferred(nameof(PartitionInfo) + "." + nameof(QueryLegalEntitiesAsync), true);

			try
			{
				// A non-empty cached list is reused. A null or empty list triggers a new query.
				LegalEntities = LegalEntities?.Count > 0 ? LegalEntities : await GetLegalEntitiesAsync(waitIndicator);

				// If the saved key matches no entity, the member is cleared and an Impersonation
				// change is raised.
				var legalEntity = SetMember(ConfigSettings.LegalEntityKey);
				if (legalEntity != null && legalEntity.DeviceAppEvidenceSet == null)
					await legalEntity.LoadDeviceAppEvidenceSetAsync(waitIndicator);

				if (page is ILegalEntityEvents legalEntityEvents)
					await legalEntityEvents.OnLegalEntitiesRetrievedAsync(); // call just once when all items have been retrieved
			}
			finally
			{
				if (waitIndicator != null)
					await waitIndicator.WaitIndicator.PopDeferredAsync(nameof(PartitionInfo) + "." + nameof(QueryLegalEntitiesAsync));
			}
		}

		/// <summary>
		/// Attempt to load the legalEntities set
		/// </summary>
		private async Task<List<_LegalEntity>> GetLegalEntitiesAsync(IWaitIndicator waitIndicator)
		{
			if (waitIndicator != null)
				await waitIndicator.WaitIndicator.PushAsync(nameof(PartitionInfo) + "." + nameof(GetLegalEntitiesAsync), true);
			// The list stays empty when the response has errors. Exceptions from the query
			// propagate after the indicator is popped.
			List<_LegalEntity> items = new List<_LegalEntity>();
			try
			{
				string query = "query{legalEntitiesByPartition(partitionId:\"" + Id + "\"){items{key name id(scope:LOCAL) type}}}";
				var response = await ConfigInstance.SendQueryAsync(ConfigInstance.OrganizationUrl, Jwt.Standard, query);
				if (!response.HasErrors())
				{
					JToken list = ((JObject)response.Data)["legalEntitiesByPartition"]["items"];
					foreach (JToken item in list)
						items.Add(new _LegalEntity(item));
					// Index-based SetMember refers to positions in this Key order.
					items.Sort((_LegalEntity a, _LegalEntity b) => a.Key.CompareTo(b.Key));
					Console.WriteLine("Legal Entities retrieved for partition " + Key);
				}
			}
			finally
			{
				if (waitIndicator != null)
					await waitIndicator.WaitIndicator.PopAsync(nameof(PartitionInfo) + "." + nameof(GetLegalEntitiesAsync));
			}

			return items;
		}

		public _LegalEntity SetMember(int inx)
		{
			// An index of -1 returns null without clearing the current member. Any other index
			// outside the list throws.
			_LegalEntity legalEntity = inx == -1 ? null : LegalEntities[inx];
			if (legalEntity == null)
			{
				return null;
			}

			// only refresh upon change
			bool changed = !legalEntity.Key.Equals(LegalEntity?.Key);
			LegalEntity = legalEntity;

			// this will refresh the config
			if (changed)
				Config.OnChange(ConfigChangeType.Impersonation);

			Console.WriteLine("Legal Entity set to " + LegalEntity?.Key + " by index");
			return LegalEntity;
		}

		public void ClearMember()
		{
			if (LegalEntity == null && string.IsNullOrEmpty(ConfigSettings.LegalEntityKey))
				// don't call onChange in the Config object unless there's a change otherwise
				// an endless onChange loop could be triggered if the business logic responds to
				// a changed legal entity key by looking for a new config, unable to find a new
				// one and clearing the key again
				return;

			ConfigSettings.LegalEntityKey = null;
			LegalEntity = null;
			Config.OnChange(ConfigChangeType.Impersonation);
		}
		public _LegalEntity SetMember(string legalEntityKey)
		{
			// A null LegalEntities list also falls through to ClearMember.
			_LegalEntity legalEntity = LegalEntities?.Find(m => m.Key.Equals(legalEntityKey, StringComparison.OrdinalIgnoreCase));
			if (legalEntity == null)
			{
				ClearMember();
				return null;
			}

			// only refresh upon change
			bool changed = !legalEntity.Key.Equals(LegalEntity?.Key);
			LegalEntity = legalEntity;

			// this will refresh the config
			if (changed)
				Config.OnChange(ConfigChangeType.Impersonation);

			Console.WriteLine("Legal Entity set to " + LegalEntity?.Key + " by key");
			return LegalEntity;
		}



	}
}
