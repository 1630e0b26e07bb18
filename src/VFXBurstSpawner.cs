/*
 * Fires a spawn event on a Visual Effect at a given position, reusing one event attribute created
 * in Start; calls made before Start return without spawning.
 */
using UnityEngine;
using UnityEngine.VFX;

public class VFXBurstSpawner : MonoBehaviour {
    [SerializeField] private VisualEffect visualEffect;
    private VFXEventAttribute spawnAttribute;

    private void Start() {
        spawnAttribute = visualEffect.CreateVFXEventAttribute();
    }

    public void SpawnAtPos(Vector3 position) {
        if (spawnAttribute == null) return;
        spawnAttribute.SetVector3(Constants.VFXpositionID, position);
        visualEffect.SendEvent(Constants.VFXonSpawnID, spawnAttribute);
    }
}
