/*
 * Serializable data holders: spawn template and counts, construction material and amount, and a
 * mesh paired with its material.
 */
using System;
using LORRIVEX;

namespace LORRIVEX {
[Serializable]
public class SpawnGroup {
    public Template spawnTemplate;
    public int minSpawnCount;
    public int randomExtraSpawnCount;
}

[Serializable]
public class ConstructionRequirement {
    public ConstructionMaterial req;
    public int amount;
}

[Serializable]
public class MeshMaterialPair {
    public UnityEngine.Mesh mesh;
    public UnityEngine.Material material;
}
}
