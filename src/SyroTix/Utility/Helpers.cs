using System.Collections.Generic;

namespace SyroTix.Utility
{
    internal static class Helpers
    {
        /// <summary>
        /// Combines the items' hashes in order, so a list whose items change hashes differently.
        /// </summary>
        public static int GetHashCode<T>(IList<T> list)
        {
            unchecked
            {
                int hash = 17;
                for (int i = 0; i < list.Count; i++)
                {
                    hash = hash * 31 + (list[i] == null ? 0 : list[i].GetHashCode());
                }
                return hash;
            }
        }
    }
}
