/*
 * Pairs a string with an optional integer occurrence in a mutable value type.
 */
namespace Importer
{
    public struct DataItem
    {
        public string Data;
        /// <summary>
        /// Null means no occurrence was supplied; default(DataItem) leaves both fields null.
        /// </summary>
        public int? Occurrence;
        public DataItem(string data, int? occurrence)
        {
            Data = data;
            Occurrence = occurrence;
        }
    }
}
