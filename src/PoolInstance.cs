/*
 * Base for pooled components: once a pool has handed it a return handler, disabling the object
 * reports it back to that pool.
 */
using UnityEngine;

public abstract class PoolInstance : MonoBehaviour {
    private PrefabPool.PoolEventHandler returnToPoolHandler;

    public void InitializePrefabPool(PrefabPool.PoolEventHandler _returnToPoolHandler) {
        returnToPoolHandler = _returnToPoolHandler;
    }

    protected virtual void OnDisable() {
        if (returnToPoolHandler != null) {
            returnToPoolHandler(this);
        }
    }
}
