/*
 * The filter rules the settings tool edits, in rule order, which is their priority. They are read
 * from and written back to the "+a;-b-c;-d/nn" form of the filteredIP setting (+ Allow, - Deny),
 * with their comments kept by position in filteredIPComments.
 */
using System.Collections.Generic;
using System.Linq;
using IDA.Common.Enums;
using IDA.Common.Helper;

namespace IDA.Common.Models
{
    public class FilteredIpAddresses
    {
        public List<FilteredIp> FilteredIps { get; } = new List<FilteredIp>();

        /// <summary>
        /// True when FillComments had to pad or trim the comments to the number of rules, so the
        /// file should be written back.
        /// </summary>
        public bool needsSave;

        /// <summary>
        /// Replaces the rules with those of the setting; entries without a sign are left out.
        /// </summary>
        public void FillIpAddresses(string value)
        {
            FilteredIps.Clear();
            foreach (var rule in ConfigurationHelper.GetValuesAsList(value).Select(x => x.Trim()))
            {
                if (rule.Length > 1 && (rule[0] == '+' || rule[0] == '-'))
                    FilteredIps.Add(new FilteredIp(rule.Substring(1), rule[0] == '+' ? ActionState.Allow : ActionState.Deny));
            }
        }

        /// <summary>
        /// Gives the rules their ';'-separated comments by position.
        /// </summary>
        public void FillComments(string value)
        {
            var comments = FilteredIps.Count == 0 && string.IsNullOrEmpty(value) ? new string[0] : (value ?? string.Empty).Split(';');
            needsSave = comments.Length != FilteredIps.Count;
            for (var i = 0; i < FilteredIps.Count; i++)
                FilteredIps[i].Comment = i < comments.Length ? comments[i] : string.Empty;
        }

        public string GetIpAddressWithAction() =>
            string.Join(";", FilteredIps.Select(x => (x.IPFilterAction == ActionState.Allow ? "+" : "-") + x.IPAddress));

        public void AddNewIp(FilteredIp filteredIp) => FilteredIps.Add(filteredIp);

        public void RemoveIp(FilteredIp filteredIp) => FilteredIps.Remove(filteredIp);

        public void MoveUp(FilteredIp filteredIp, int index)
        {
            FilteredIps.RemoveAt(index);
            FilteredIps.Insert(index - 1, filteredIp);
        }

        public void MoveDown(FilteredIp filteredIp, int index)
        {
            FilteredIps.RemoveAt(index);
            FilteredIps.Insert(index + 1, filteredIp);
        }
    }
}
