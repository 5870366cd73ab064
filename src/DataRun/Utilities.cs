/*
 * Copies a DataTable into a new table with the same column names, where every column holds
 * strings. DateTime columns are written as text at a chosen precision. The four methods share the
 * same copy loop and differ only in the date format: milliseconds, minute, day or hour. Output
 * columns are added by name only, so they are string columns whatever the source type was. The
 * source table is only read.
 */
using System;
using System.Data;


namespace DataRun
{
	/// <summary>
	/// Summary description for Utilities.
	/// </summary>
	public class Utilities
	{
        /// <summary>
        /// 复制table
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DataTable CopyDt(DataTable dt)
        {
            DataTable dt2 = new DataTable();
            // A source with no columns yields a table with no columns and no rows, even if the
            // source has rows.
            if (dt.Columns.Count > 0)
            {
                int n = dt.Columns.Count;
                // The column names are kept in source order, and each cell is read and written by
                // name in both tables.
                string[] s = new string[n];
                for (int j = 0; j < n; j++)
                {
                    s[j] = dt.Columns[j].ColumnName;
                    dt2.Columns.Add(s[j]);

                }
                foreach (DataRow ndr in dt.Rows)
                {
                    DataRow newRow = dt2.NewRow();

                    for (int k = 0; k < n; k++)
                    {

                        // DBNull.ToString() is empty, so a null date skips formatting and is
                        // stored as an empty string by the else branch.
                        if (dt.Columns[s[k]].DataType == typeof(DateTime) && !string.IsNullOrEmpty(ndr[s[k]].ToString()))
                        {
                            // Full precision is kept down to milliseconds, so a time of
                            // 14:37:52.123 stays 14:37:52.123 after the date.
                            newRow[s[k]] = Convert.ToDateTime(ndr[s[k]]).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        }
                        else
                        {
                            // Non-date values are stored as their ToString() text, so numbers and
                            // other types follow the current culture's formatting.
                            newRow[s[k]] = ndr[s[k]].ToString();
                        }
                    }
                    // Each source row gives exactly one output row, added in source order.
                    dt2.Rows.Add(newRow);
                }

            }

            return dt2;
        }


    /// <summary>
    /// 复制table
    /// </summary>
    /// <param name="dt"></param>
    /// <returns></returns>
    public static DataTable CopyDtMinite(DataTable dt)
        {
            // This is the same copy as CopyDt. Only the DateTime format below differs.
            DataTable dt2 = new DataTable();
            if (dt.Columns.Count > 0)
            {
                int n = dt.Columns.Count;
                string[] s = new string[n];
                for (int j = 0; j < n; j++)
                {
                    s[j] = dt.Columns[j].ColumnName;
                    dt2.Columns.Add(s[j]);

                }
                foreach (DataRow ndr in dt.Rows)
                {
                    DataRow newRow = dt2.NewRow();

                    for (int k = 0; k < n; k++)
                    {

                        if (dt.Columns[s[k]].DataType == typeof(DateTime) && !string.IsNullOrEmpty(ndr[s[k]].ToString()))
                        {
                            // Seconds are written as a literal 00, so 14:37:52.123 becomes
                            // 14:37:00. The time is cut off, not rounded.
                            newRow[s[k]] = Convert.ToDateTime(ndr[s[k]]).ToString("yyyy-MM-dd HH:mm:00");
                        }
                        else
                        {
                            newRow[s[k]] = ndr[s[k]].ToString();
                        }
                    }
                    dt2.Rows.Add(newRow);
                }

            }

            return dt2;
        }
        /// <summary>
        /// 复制table
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DataTable CopyDtDay(DataTable dt)
        {
            // This is the same copy as CopyDt, with DateTime values reduced to the day.
            DataTable dt2 = new DataTable();
            if (dt.Columns.Count > 0)
            {
                int n = dt.Columns.Count;
                string[] s = new string[n];
                for (int j = 0; j < n; j++)
                {
                    s[j] = dt.Columns[j].ColumnName;
                    dt2.Columns.Add(s[j]);

                }
                foreach (DataRow ndr in dt.Rows)
                {
                    DataRow newRow = dt2.NewRow();

                    for (int k = 0; k < n; k++)
                    {

                        if (dt.Columns[s[k]].DataType == typeof(DateTime) && !string.IsNullOrEmpty(ndr[s[k]].ToString()))
                        {
                            // Only the date is kept and the time of day is dropped. An empty date
                            // still becomes an empty string.
                            newRow[s[k]] = Convert.ToDateTime(ndr[s[k]]).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            newRow[s[k]] = ndr[s[k]].ToString();
                        }
                    }
                    dt2.Rows.Add(newRow);
                }

            }

            return dt2;
        }

        /// <summary>
        /// 复制table
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DataTable CopyDtHour(DataTable dt)
        {
            // This is the same copy as CopyDt, with DateTime values cut to the hour.
            DataTable dt2 = new DataTable();
            if (dt.Columns.Count > 0)
            {
                int n = dt.Columns.Count;
                string[] s = new string[n];
                for (int j = 0; j < n; j++)
                {
                    s[j] = dt.Columns[j].ColumnName;
                    dt2.Columns.Add(s[j]);

                }
                foreach (DataRow ndr in dt.Rows)
                {
                    DataRow newRow = dt2.NewRow();

                    for (int k = 0; k < n; k++)
                    {

                        if (dt.Columns[s[k]].DataType == typeof(DateTime) && !string.IsNullOrEmpty(ndr[s[k]].ToString()))
                        {
                            // Minutes and seconds are literal zeros, so 14:37:52 becomes 14:00:00.
                            // The time is cut to the hour, not rounded.
                            newRow[s[k]] = Convert.ToDateTime(ndr[s[k]]).ToString("yyyy-MM-dd HH:00:00");
                        }
                        else
                        {
                            newRow[s[k]] = ndr[s[k]].ToString();
                        }
                    }
                    dt2.Rows.Add(newRow);
                }

            }

            // The returned table is a new object, so changes to it do not affect the source.
            return dt2;
        }
    }
}
