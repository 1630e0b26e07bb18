/*
 * Holds a boolean that takes the opposite of its default while at least one tag is in its list of
 * limits. Add, Remove and Reset change the list; Update recomputes the value, raises
 * onLimitsChanged on every call and raises onUpdate only when the value flips. A callback given to
 * the constructor is subscribed to onUpdate.
 */
using System;
using System.Collections.Generic;

public class BoolLimitGroup<T> where T : struct, IComparable, IConvertible, IFormattable {
    public Action onUpdate;
    public Action onLimitsChanged;
    public bool value { get; private set; }
    private bool defaultValue;
    private readonly List<T> limits = new List<T>();

    public BoolLimitGroup(bool defaultValue, Action onReasonsChanged = null) {
        if (onReasonsChanged != null) {
            onUpdate += onReasonsChanged;
        }

        this.defaultValue = defaultValue;
        value = defaultValue;
    }

    public void Add(T tag) {
        if (limits.Contains(tag)) return;

        limits.Add(tag);
        Update();
    }

    public void Remove(T tag) {
        limits.Remove(tag);
        Update();
    }

    public bool Has(T tag) {
        return limits.Contains(tag);
    }

    public void Reset(bool invokeUpdate = true) {
        bool prevValue = value;
        value = defaultValue;
        limits.Clear();

        // Reset never raises onLimitsChanged, and raises onUpdate only if the value flipped and
        // invokeUpdate is true.
        if (prevValue != value && invokeUpdate) {
            onUpdate?.Invoke();
        }
    }

    public T? GetHighestEntry() {
        if (limits.Count == 0) return null;

        T ret = limits[0];

        for (int i = 0; i < limits.Count; i++) {
            if (limits[i].CompareTo(ret) > 0) {
                ret = limits[i];
            }
        }

        return ret;
    }

    public void Update() {
        bool oldVal = value;
        // Only the presence of tags counts, not which ones: with default false, adding one tag
        // gives true and removing the last gives false again.
        value = limits.Count > 0 ? !defaultValue : defaultValue;
        onLimitsChanged?.Invoke();

        if (oldVal != value) {
            onUpdate?.Invoke();
        }
    }

    public override string ToString() {
        string str = value.ToString() + " = ";

        foreach (var entry in limits) {
            str += entry.ToString() + ",";
        }

        return str;
    }
}
