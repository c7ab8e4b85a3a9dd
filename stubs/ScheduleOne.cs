// Stand-in for the game's own types (Il2CppScheduleOne): the instancing manager with its instance
// data, the rustle sound on tree objects, and the gang member that the host spawns.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Instancing
{
    public sealed class InstanceObjectData
    {
        public string Id { get; set; }
        /// <summary>Four floats an instance: x, y, z and a scale; zero or less is not drawn.</summary>
        public Texture2D PositionData { get; set; }
        public int InstanceCount { get; set; }
    }

    public sealed class InstancingManager : MonoBehaviour
    {
        public List<InstanceObjectData> BackedInstanceObjects { get; } = new();
    }
}

namespace Il2CppScheduleOne.Map
{
    public sealed class FoliageRustleSound : MonoBehaviour { }
}

namespace Il2CppScheduleOne.NPCs
{
    public sealed class GangMember : MonoBehaviour
    {
        /// <summary>Puts the gang member in the world. Not inlined, so a Harmony patch takes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Vector3 position)
        {
            transform.position = position;
            gameObject.SetActive(true);
        }
    }
}
