/*
 * Caches evidence sets by id and as-of time, so repeated lookups for the same pair skip
 * EvidenceSet.LoadAsOfAsync. It is registered as a Xamarin.Forms dependency. Equality and hashing
 * of EvidenceSetAsOf use only the base64 id and AsOf. A probe built from a string id therefore
 * finds the stored entry that carries the loaded set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;

[assembly: Xamarin.Forms.Dependency(typeof(CALDATO.Xamarin.Protocols.Services.EvidenceSetCache))]

namespace CALDATO.Xamarin.Protocols.Services
{
    public class EvidenceSetCache : IEvidenceSetCache
    {
        /// <summary>
        /// No member here removes entries.
        /// </summary>
        private HashSet<EvidenceSetAsOf> _evidenceSetAsOf = new HashSet<EvidenceSetAsOf>();

        public async Task<EvidenceSetAsOf> GetEvidenceSetAsync(string evidenceSetId, DateTime queryTime)
        {
            // TryGetValue returns the stored instance rather than the probe, so the result has its
            // EvidenceSet filled in. A hit needs queryTime to match to the tick.
            if (_evidenceSetAsOf.TryGetValue(new EvidenceSetAsOf(evidenceSetId, queryTime), out var cachedValue)) return cachedValue;

            var evidenceSet = await EvidenceSet.LoadAsOfAsync(evidenceSetId, queryTime);

            var esAsOf = new EvidenceSetAsOf(evidenceSet, queryTime);
            _evidenceSetAsOf.Add(esAsOf);
            return esAsOf;
        }

        public void Add(EvidenceSet evidenceSet, DateTime queryTime)
        {
            // HashSet.Add ignores an entry equal to one already present, so the first set cached
            // for an id and time is kept.
            _evidenceSetAsOf.Add(new EvidenceSetAsOf(evidenceSet, queryTime));
        }

        public void Add(DeviceAppEvidenceSetConfig deviceAppEvidenceSetConfig)
        {
            foreach (var esConfig in deviceAppEvidenceSetConfig.DeviceAppEvidenceSet.EvidenceSets)
                Add(esConfig.EvidenceSet, deviceAppEvidenceSetConfig.QueryTime);
        }
    }

    public class EvidenceSetAsOf : IEquatable<EvidenceSetAsOf>
    {
        public EvidenceSet EvidenceSet { get; }
        public string EvidenceSetIdB64 { get; }
        public DateTime AsOf { get; }

        public EvidenceSetAsOf(EvidenceSet evidenceSet, DateTime asOf)
        {
            EvidenceSet = evidenceSet;
            EvidenceSetIdB64 = evidenceSet.IdB64;
            // Only this constructor asserts UTC, and only in debug builds. The probe constructor
            // accepts any Kind, and DateTime equality compares ticks without looking at Kind.
            System.Diagnostics.Debug.Assert(asOf.Kind == DateTimeKind.Utc);
            AsOf = asOf;
        }

        public EvidenceSetAsOf(string evidenceSetId, DateTime asOf)
        {
            EvidenceSet = null;
            EvidenceSetIdB64 = evidenceSetId.ToBase64Id();
            AsOf = asOf;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(EvidenceSetIdB64, AsOf);
        }

        public bool Equals(EvidenceSetAsOf other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return EvidenceSetIdB64.Equals(other.EvidenceSetIdB64) && AsOf.Equals(other.AsOf);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == GetType() && Equals((EvidenceSetAsOf)obj);
        }
    }

}
