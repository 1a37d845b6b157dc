// Stand-in for UnityEngine's LayerMask: a bit mask of layers, with the layer names the game knows.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        /// <summary>Unity's built-in layers plus the project's own ("Obstacle", "Player").</summary>
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["Obstacle"] = 6, ["Player"] = 7,
        };

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };

        /// <summary>
        /// Names resolve only from the fixed table above, while Unity looks up the layer names set
        /// in the project's settings.
        /// </summary>
        public static int NameToLayer(string name) => name != null && Layers.TryGetValue(name, out int l) ? l : -1;

        public static string LayerToName(int layer)
        {
            foreach (var kv in Layers) if (kv.Value == layer) return kv.Key;
            return "";
        }

        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names)
            {
                int l = NameToLayer(n);
                if (l != -1) m |= 1 << l;
            }
            return m;
        }
    }
}
