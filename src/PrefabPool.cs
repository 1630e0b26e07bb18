/*
 * Reuses instances of one prefab. GetNext pops a parked instance and reactivates it, or
 * instantiates a new one and wires in its return handler. When an instance is disabled, its
 * PoolInstance.OnDisable calls ReturnToPool, which deactivates it and pushes it back on the stack.
 */
using System.Collections.Generic;
using UnityEngine;

public class PrefabPool : MonoBehaviour {
    public delegate void PoolEventHandler(PoolInstance obj);
    [SerializeField] private PoolInstance prefab;
    private readonly Stack<PoolInstance> pool = new Stack<PoolInstance>();

    public PoolInstance GetNext() {
        if (pool.Count > 0) {
            PoolInstance popped = pool.Pop();
            popped.gameObject.SetActive(true);
            return popped;
        }

        PoolInstance newInstance = Instantiate(prefab);

        if (newInstance.gameObject.activeSelf) {
            Debug.LogError("[PrefabPool] Instantiated prefab '" + prefab.name + "' is active on creation. It should be inactive.");
        }

        newInstance.InitializePrefabPool(ReturnToPool);
        newInstance.gameObject.SetActive(true);

        return newInstance;
    }

    private void ReturnToPool(PoolInstance obj) {
        obj.gameObject.SetActive(false);
        pool.Push(obj);
    }
}
