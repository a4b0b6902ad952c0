/*
 * Holds the detectors a scan found as a DataSet with one table, "Detector", whose rows come back
 * as DetectorRow so that each column can be read and written as a typed property. New rows are
 * made with NewDetectorRow, filled through the properties and then added with AddDetectorRow.
 */
using System;
using System.Data;

namespace FlashLoaderGui
{
    /// <summary>
    /// Typed DataSet holding the detectors found by a scan.
    /// </summary>
    public class Detectors : DataSet
    {
        private DetectorDataTable tableDetector;

        public Detectors()
        {
            tableDetector = new DetectorDataTable();
            Tables.Add(tableDetector);
        }

        public DetectorDataTable Detector
        {
            get { return tableDetector; }
        }

        public class DetectorDataTable : DataTable
        {
            public DetectorDataTable()
                : base("Detector")
            {
                // The column names here are the keys the DetectorRow properties use, so renaming
                // one means changing both places.
                Columns.Add("Address", typeof(int));
                Columns.Add("Program", typeof(bool));
                Columns.Add("HardwareID", typeof(string));
                Columns.Add("FldID", typeof(string));
                Columns.Add("CodeKeyID", typeof(string));
                Columns.Add("Status", typeof(string));
            }

            public DetectorRow NewDetectorRow()
            {
                // The cast holds because NewRowFromBuilder below makes every new row of this table
                // a DetectorRow.
                return (DetectorRow)NewRow();
            }

            public void AddDetectorRow(DetectorRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// DataTable calls this for every new row, which is how NewRow produces a DetectorRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DetectorRow(builder);
            }

            /// <summary>
            /// Tells the DataTable the type of its rows.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(DetectorRow);
            }
        }

        public class DetectorRow : DataRow
        {
            internal DetectorRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int Address
            {
                // A column that was never set holds DBNull, and casting that to int, bool or
                // string throws; a row's columns need values before they are read.
                get { return (int)this["Address"]; }
                set { this["Address"] = value; }
            }

            public bool Program
            {
                get { return (bool)this["Program"]; }
                set { this["Program"] = value; }
            }

            public string HardwareID
            {
                get { return (string)this["HardwareID"]; }
                set { this["HardwareID"] = value; }
            }

            public string FldID
            {
                get { return (string)this["FldID"]; }
                set { this["FldID"] = value; }
            }

            public string CodeKeyID
            {
                get { return (string)this["CodeKeyID"]; }
                set { this["CodeKeyID"] = value; }
            }

            public string Status
            {
                get { return (string)this["Status"]; }
                set { this["Status"] = value; }
            }
        }
    }
}
