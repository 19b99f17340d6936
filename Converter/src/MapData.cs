#region

using System;
using System.Data;

#endregion

namespace Converter
{
    /// <summary>
    /// Typed DataSet holding the conversion map. A map file is its XML form: a MapData element
    /// holding one Map element per row, each with RecordId, FormNode, Field, FieldOps and Sequence
    /// elements. ReadXml appends the rows of each file read in file order.
    /// </summary>
    public class MapData : DataSet
    {
        #region Constructors
        public MapData()
        {
            DataSetName = "MapData";
            Tables.Add(new MapDataTable());
        }
        #endregion

        #region Properties
        public MapDataTable Map
        {
            get { return (MapDataTable)Tables["Map"]; }
        }
        #endregion

        #region Map table subclass
        public class MapDataTable : DataTable
        {
            public MapDataTable() : base("Map")
            {
                Columns.Add("RecordId", typeof(string));
                Columns.Add("FormNode", typeof(string));
                Columns.Add("Field", typeof(string));
                Columns.Add("FieldOps", typeof(string));
                Columns.Add("Sequence", typeof(string));
            }

            protected override Type GetRowType()
            {
                return typeof(MapRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MapRow(builder);
            }
        }
        #endregion

        #region Map row subclass
        /// <summary>
        /// One map row. A column missing from the file reads as null.
        /// </summary>
        public class MapRow : DataRow
        {
            internal MapRow(DataRowBuilder builder) : base(builder)
            { }

            public string RecordId { get { return this["RecordId"] as string; } }
            public string FormNode { get { return this["FormNode"] as string; } }
            public string Field { get { return this["Field"] as string; } }
            public string FieldOps { get { return this["FieldOps"] as string; } }
            public string Sequence { get { return this["Sequence"] as string; } }
        }
        #endregion
    }
}
