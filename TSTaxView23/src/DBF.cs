/*
 * Keeps one static dictionary of loaded DBFTable objects, shared across the whole program.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace TSTaxView23
{
    [StandardModule]
    internal sealed class DBF
    {
        /// <summary>
        /// Nothing here fills or clears it, so entries persist until other code removes them.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, DBFTable> DictDBF = new System.Collections.Generic.Dictionary<string, DBFTable>();
    }
}
