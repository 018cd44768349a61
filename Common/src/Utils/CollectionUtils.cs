/*
 * Reports whether a string dictionary maps a key to a non-null value, treating null arguments as
 * absent.
 */
using System.Collections.Generic;

namespace Common.Utils
{
    public class CollectionUtils
    {
        public static bool ContainsKeyNotNull(Dictionary<string, string> dictionary, string key)
        {
            // The null checks short-circuit first, so a null dictionary or key yields false
            // instead of throwing.
            return dictionary != null && key != null && dictionary.TryGetValue(key, out string value) && value != null;
        }
    }
}
