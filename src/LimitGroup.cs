/*
 * Combines float limits keyed by tag into one value: Update starts from the default, folds in
 * every entry with min or max, and then raises onUpdate. Add inserts or replaces a tag's limit,
 * Set only replaces an existing one and Remove deletes one; each recomputes when it changes the
 * list. A tag appears at most once because Add replaces instead of duplicating.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class LimitGroup<T> where T : struct, IComparable, IConvertible, IFormattable {
    public event Action onUpdate;
    public float value { get; private set; } = 1f;
    private float defaultVal;
    private LimitType limitType;
    private readonly List<LimitEntry> limits = new List<LimitEntry>();
    public bool empty => limits.Count == 0;

    public LimitGroup(float _defaultVal, LimitType _limitType) {
        defaultVal = _defaultVal;
        limitType = _limitType;
        value = defaultVal;
    }

    public void Add(T tag, float value) {
        for (int i = 0; i < limits.Count; i++) {
            var entry = limits[i];
            if (entry.tag.Equals(tag)) {
                // LimitEntry is a struct, so the modified copy has to be written back into the
                // list.
                entry.limit = value;
                limits[i] = entry;
                Update();
                return;
            }
        }

        limits.Add(new LimitEntry(tag, value));
        Update();
    }

    /// <summary>
    /// Unknown tags are ignored: no entry is added and Update does not run.
    /// </summary>
    public void Set(T tag, float value) {
        for (int i = 0; i < limits.Count; i++) {
            var entry = limits[i];
            if (entry.tag.Equals(tag)) {
                entry.limit = value;
                limits[i] = entry;
                Update();
                return;
            }
        }
    }

    public bool Has(T tag) {
        for (int i = 0; i < limits.Count; i++) {
            var entry = limits[i];
            if (entry.tag.Equals(tag)) {
                return true;
            }
        }

        return false;
    }

    public void Remove(T tag) {
        for (int i = 0; i < limits.Count; i++) {
            var entry = limits[i];
            if (entry.tag.Equals(tag)) {
                limits.RemoveAt(i);
                Update();
                return;
            }
        }
    }

    public float? Get(T tag) {
        for (int i = 0; i < limits.Count; i++) {
            var entry = limits[i];
            if (entry.tag.Equals(tag)) {
                return limits[i].limit;
            }
        }

        return null;
    }

    public override string ToString() {
        string str = value.ToString() + " = ";
        foreach (var entry in limits) {
            str += entry.tag.ToString() + ":" + entry.limit.ToString() + " + ";
        }
        return str;
    }

    public void Reset(bool invokeUpdate = true) {
        limits.Clear();

        // With invokeUpdate false, value keeps its old result until the next Update.
        if (invokeUpdate) {
            Update();
        }
    }

    /// <summary>
    /// Entries are copied as values; this group keeps its own default and limit type.
    /// </summary>
    public void CopyFrom(LimitGroup<T> other) {
        limits.Clear();

        foreach (var entry in other.limits) {
            limits.Add(entry);
        }

        Update();
    }

    public void Update() {
        // The default acts as a bound. MIN with default 1 and limits 0.5 and 0.8 gives 0.5; MAX
        // with default 1 and limit 0.5 stays 1. onUpdate fires even when the value is unchanged.
        value = defaultVal;

        foreach (var entry in limits) {
            switch (limitType) {
                case LimitType.MIN:
                    value = Mathf.Min(entry.limit, value);
                    break;
                case LimitType.MAX:
                    value = Mathf.Max(entry.limit, value);
                    break;
                default:
                    break;
            }
        }

        onUpdate?.Invoke();
    }

    public enum LimitType {
        MIN,
        MAX,
    }

    public struct LimitEntry {
        public T tag;
        public float limit;

        public LimitEntry(T _tag, float _limit) {
            tag = _tag;
            limit = _limit;
        }
    }
}
