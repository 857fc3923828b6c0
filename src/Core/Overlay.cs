/*
 * Holds the runtime settings and decides when corrected entries replace what the game returns.
 * Settings are immutable snapshots. StateQueue lets any thread post one, and it takes effect only
 * when ApplyPending swaps it in. RefreshPlan tells whether that swap turns correction on or off
 * and which registered items to refresh. Overlay returns corrected entries only when the game's
 * entries for a key still equal the original baseline, logging each distinct conflict once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BetterPortuguese.Core
{
    internal sealed class Settings
    {
        public bool Active { get; }
        public Conjunto Variant { get; }
        public bool IntegrateMods { get; }
        public bool Diagnostic { get; }
        public bool Valid { get; }
        public Settings(bool active = true, Conjunto variant = Conjunto.Corrigido, bool integrateMods = true, bool diagnostic = false, bool valid = true)
        {
            Active = active; Variant = variant; IntegrateMods = integrateMods; Diagnostic = diagnostic;
            // An undefined enum value, such as a bad number from configuration, makes the snapshot
            // invalid.
            Valid = valid && Enum.IsDefined(typeof(Conjunto), variant);
        }
    }

    internal sealed class StateQueue
    {
        /// <summary>
        /// Starts inactive, so nothing is replaced until settings are applied.
        /// </summary>
        Settings current = new Settings(false, Conjunto.Corrigido, true, false, true);
        Settings pending;
        public Settings Current => Volatile.Read(ref current);
        /// <summary>
        /// Only the latest posted snapshot is kept, and a null post becomes an inactive, invalid
        /// snapshot.
        /// </summary>
        public void Enqueue(Settings settings) => Interlocked.Exchange(ref pending, settings ?? new Settings(false, Conjunto.Corrigido, valid: false));
        public bool ApplyPending()
        {
            var next = Interlocked.Exchange(ref pending, null);
            if (next == null) return false;
            var old = Current;
            // A snapshot equal in every field is dropped, so true means a real change.
            if (old.Active == next.Active && old.Variant == next.Variant && old.IntegrateMods == next.IntegrateMods && old.Diagnostic == next.Diagnostic && old.Valid == next.Valid) return false;
            Interlocked.Exchange(ref current, next);
            return true;
        }
    }

    internal sealed class OnceLog
    {
        readonly Action<string> log;
        readonly int maximum;
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        public OnceLog(Action<string> log, int maximum = 128) { this.log = log; this.maximum = maximum; }
        public void Write(string reason)
        {
            bool first;
            // Each distinct reason is logged once. After maximum distinct reasons, further reasons
            // are ignored. The callback runs outside the lock.
            lock (seen) first = seen.Count < maximum && seen.Add(reason);
            if (first) { try { log?.Invoke(reason); } catch { /* logging is optional */ } }
        }
        public int Count { get { lock (seen) return seen.Count; } }
    }

    internal sealed class Overlay<T>
    {
        readonly Catalog catalog;
        readonly Func<T, Entry, bool> equal;
        readonly Func<Entry, T> clone;
        readonly OnceLog log;
        public Overlay(Catalog catalog, Func<T, Entry, bool> equal, Func<Entry, T> clone, OnceLog log)
        { this.catalog = catalog; this.equal = equal; this.clone = clone; this.log = log; }

        public List<T> Resolve(string key, bool requestedPortuguese, bool effectivePortuguese, Settings settings, List<T> incoming)
        {
            try
            {
                if (catalog == null || settings?.Valid != true || !settings.Active || settings.Variant != Conjunto.Corrigido || !requestedPortuguese || !effectivePortuguese || key == null ||
                    !catalog.Changed.TryGetValue(key, out var record)) return incoming;
                var baseline = catalog.Original.Records[key].Entries;
                // Correction applies only if the incoming entries equal the original ones, item by
                // item. Any difference keeps the game's data.
                bool same = baseline == null ? incoming == null : incoming != null && baseline.Count == incoming.Count;
                if (same && baseline != null)
                    for (int i = 0; i < baseline.Count; i++)
                        if (!equal(incoming[i], baseline[i])) { same = false; break; }
                if (!same) { log?.Write("Conflito de baseline: " + record.Id); return incoming; }
                if (record.Entries == null) return incoming;
                var output = new List<T>(record.Entries.Count);
                foreach (var entry in record.Entries) output.Add(clone(entry));
                return output;
            }
            catch (Exception ex) { log?.Write("Overlay preservou retorno: " + ex.GetType().Name); return incoming; }
        }
    }

    internal static class RefreshPlan
    {
        static bool Effective(Settings s) => s != null && s.Valid && s.Active && s.Variant == Conjunto.Corrigido;
        /// <summary>
        /// Only flips of the effective on/off state count; changing Diagnostic or IntegrateMods
        /// alone does not.
        /// </summary>
        public static bool Needed(Settings before, Settings after) => Effective(before) != Effective(after);

        public static KeyValuePair<T, string>[] Select<T>(IEnumerable<KeyValuePair<T, string>> registered,
                                                           ISet<string> changed) =>
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(registered,
                p => p.Value != null && changed.Contains(p.Value)));
    }
}
