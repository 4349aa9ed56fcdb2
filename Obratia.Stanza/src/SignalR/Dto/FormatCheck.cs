/*
 * Turns plain message strings into a FormatCheck holding one FormattingSuggestion per string, in
 * the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obratia.Stanza.SignalR.Dto
{
    public class FormattingSuggestion
    {
        public string Description { get; set; }
    }

    public class FormatCheck
    {
        public List<FormattingSuggestion> Suggestions { get; set; }

        /// <summary>
        /// An empty list gives an empty but non-null Suggestions list, and a null list makes Select
        /// throw ArgumentNullException.
        /// </summary>
        public static FormatCheck FromResultSet(List<string> resultSet)
        {
            return new FormatCheck()
            {
                Suggestions = resultSet.Select(r => new FormattingSuggestion() { Description = r }).ToList()
            };
        }
    }
}
