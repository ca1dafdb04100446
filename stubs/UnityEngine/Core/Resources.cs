// Stands in for Unity's Resources.
// No Resources folder ships here, so a load gives a blank asset of the asked type named after the
// path's last part, the same one for the same path (missing art is a blank placeholder).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> loaded = new Dictionary<(Type, string), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((typeof(T), path), out Object existing) && existing != null) return (T)existing;
            if (typeof(T).IsAbstract || typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject)) return null;
            T asset;
            try
            {
                asset = (T)Activator.CreateInstance(typeof(T), true);
            }
            catch (MissingMethodException)
            {
                return null;
            }
            int slash = path.LastIndexOf('/');
            asset.name = slash < 0 ? path : path.Substring(slash + 1);
            loaded[(typeof(T), path)] = asset;
            return asset;
        }

        internal static void Reset()
        {
            loaded.Clear();
        }
    }
}
