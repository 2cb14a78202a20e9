/*
 * Maps each key to a set of distinct values, creating the set on the first Add and dropping the
 * key once its last value is removed. The methods share one private lock. Nested calls, such as
 * ContainsKey into TryGetValue or Remove(key, value) into Remove(key), re-enter that lock on the
 * same thread, which Monitor allows. The sets returned by TryGetValue and GetValues are the stored
 * ones, so later Add or Remove calls change them in place.
 */
using VPNCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TunnelClient
{
    public class MultiValueDictionary<TKey, TValue> : Dictionary<TKey, HashSet<TValue>>
    {
        /// <summary>
        /// Taken by the methods below; members inherited from Dictionary and called directly, such
        /// as the indexer or enumeration, do not take it.
        /// </summary>
        private readonly object objectlock = new object();
        protected static readonly Log4Net Log = Log4Net.GetLogger();
        
        public MultiValueDictionary() : base()
        {

        }

        //Remove the key
        public bool Remove(TKey key)
        {
            bool ret = false;
            lock (objectlock)
            {
                HashSet<TValue> hashValues = null;
                if (this.TryGetValue(key, out hashValues))
                {
                    // Clearing the set first means a caller still holding it from GetValues or
                    // TryGetValue sees it empty rather than keeping the old values.
                    hashValues.Clear();
                    base.Remove(key);
                    ret = true;
                }
            }
            return ret;
        }

        //Adds the value to the given key 
        public void Add(TKey key, TValue value)
        {
            lock (objectlock)
            {
                HashSet<TValue> hashValues = null;
                if (!this.TryGetValue(key, out hashValues))
                {
                    hashValues = new HashSet<TValue>();
                    base.Add(key, hashValues);
                }
                // A duplicate is absorbed by the HashSet, so adding "a" twice under one key leaves
                // one entry.
                hashValues.Add(value);
            }
        }

        public bool TryGetValue(TKey key, out HashSet<TValue> value)
        {
            bool ret = false;
            lock (objectlock)
            {
                if (!base.TryGetValue(key, out value))
                {
                    value = null;
                    return false;
                }
                ret = true;
            }
            return ret;
        }

        public bool ContainsKey(TKey key)
        {
            bool retStatus = false;
            lock (objectlock)
            {
                HashSet<TValue> value = null;
                if (this.TryGetValue(key, out value))
                {
                    retStatus = true;
                }
            }
            return retStatus;
        }


        public bool ContainsValue(TKey key, TValue value)
        {
            bool retStatus = false;
            lock (objectlock)
            {
                HashSet<TValue> hashValues = null;
                if (this.TryGetValue(key, out hashValues))
                {
                    retStatus = hashValues.Contains(value);
                }
            }
            return retStatus;
        }

        //Removes the value if its present
        //If the value is the last one for the key then removes
        public void Remove(TKey key, TValue value)
        {
            lock (objectlock)
            {
                HashSet<TValue> hashValues = null;
                if (this.TryGetValue(key, out hashValues))
                {
                    Log.DebugLog("Removing value");
                    hashValues.Remove(value);
                    // The count reaches zero only when the removed value was the last one;
                    // removing an absent value leaves the set and key as they were, though the
                    // debug line is still logged.
                    if (hashValues.Count <= 0)
                    {
                        Log.DebugLog("Removing key");
                        this.Remove(key);
                    }
                }
            }
        }

        public void Merge(MultiValueDictionary<TKey, TValue> toMergeWith)
        {
            if (null == toMergeWith)
            {
                return;
            }

            lock (objectlock)
            {
                // Only this dictionary is locked while toMergeWith is enumerated; each value goes
                // through Add, so existing sets are extended and new keys get fresh sets.
                foreach (var pair in toMergeWith)
                {
                    foreach (var value in pair.Value)
                    {
                        this.Add(pair.Key, value);
                    }

                }
            }
        }

        public HashSet<TValue> GetValues(TKey key, bool returnEmptySet)
        {
            HashSet<TValue> hashValues = null;
            lock (objectlock)
            {
                // A missing key yields null unless returnEmptySet is true; the empty set made then
                // is not stored, so adding to it does not change the dictionary.
                if (!this.TryGetValue(key, out hashValues) && returnEmptySet)
                {
                    hashValues = new HashSet<TValue>();
                }
            }
            return hashValues;
        }


    }
}
