/*
 * Moves a ';'-separated setting in and out of a list view, one row per value.
 */
using System.Linq;
using System.Windows.Forms;
using IDA.Common.Helper;

namespace IDA_Settings.Utils
{
    public static class ListViewExtensions
    {
        /// <summary>
        /// Replaces the rows with the non-empty pieces of the value, or with the fallback when
        /// there are none.
        /// </summary>
        public static void Fill(this ListView listView, string value, string fallback = null)
        {
            var values = ConfigurationHelper.GetValuesAsList(value);
            if (!values.Any() && fallback != null)
                values.Add(fallback);
            listView.BeginUpdate();
            listView.Items.Clear();
            values.ForEach(x => listView.Items.Add(x));
            listView.EndUpdate();
        }

        /// <summary>
        /// The rows joined with ';', or the fallback (or "") for an empty list.
        /// </summary>
        public static string GetConcatenatedData(this ListView listView, string fallback = null)
        {
            if (listView.Items.Count == 0)
                return fallback ?? string.Empty;
            return string.Join(";", listView.Items.Cast<ListViewItem>().Select(x => x.Text));
        }
    }
}
