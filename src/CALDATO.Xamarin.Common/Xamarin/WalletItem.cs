using System.Threading.Tasks;
using Xamarin.Essentials;

namespace CALDATO.Xamarin.Common.Xamarin
{
    /// <summary>
    /// One secret of the device's wallet (SecureStorage), under a key made of the service, the wallet
    /// id and the item's key. The value is cached once read or written.
    /// </summary>
    public class WalletItem
    {
        readonly string _storageKey;

        public WalletItem(string service, string walletId, string key)
        {
            _storageKey = $"{service}.{walletId}.{key}";
        }

        public string CachedValue { get; private set; }

        public bool HasCachedValue => CachedValue != null;

        public async Task<string> GetValueAsync()
        {
            CachedValue = await SecureStorage.GetAsync(_storageKey);
            return CachedValue;
        }

        /// <summary>Stores the value; null removes it.</summary>
        public async Task SetValueAsync(string value)
        {
            if (value == null)
                Remove();
            else
                await SecureStorage.SetAsync(_storageKey, value);
            CachedValue = value;
        }

        public void Remove()
        {
            SecureStorage.Remove(_storageKey);
            CachedValue = null;
        }

        public static implicit operator string(WalletItem item) => item?.CachedValue;

        public override string ToString() => CachedValue;
    }
}
