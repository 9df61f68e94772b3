// Stand-in for MagicaCloth2 (cloth simulation): only the serialized build data naming the cloth's source mesh.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    /// <summary>
    /// Unlike MagicaCloth, this stub simulates nothing; it only holds the serialized setup data.
    /// </summary>
    public class MagicaCloth : MonoBehaviour
    {
        ClothSerializeData2 serializeData2 = new();
        public ClothSerializeData2 GetSerializeData2() => serializeData2;
    }
    [Serializable] public class ClothSerializeData2 { public PreBuildSerializeData preBuildData = new(); }
    [Serializable] public class PreBuildSerializeData { public UniquePreBuildData uniquePreBuildData = new(); }
    [Serializable] public class UniquePreBuildData { public List<RenderSetupData.UniqueSerializationData> renderSetupDataList = new(); }
    public class RenderSetupData
    {
        [Serializable] public class UniqueSerializationData { public Mesh originalMesh; }
    }
}
