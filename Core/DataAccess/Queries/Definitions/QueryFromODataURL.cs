/*
 * Builds a query from OData-style URL parameters. $top and $skip set paging, $select adds columns,
 * $orderby adds sortings, and $filter is split into clauses that are each parsed into a Filter and
 * ANDed together. A parameter may carry several values, each handled in turn, so repeated $select
 * or $filter values accumulate, while other keys are ignored. For the OData endpoint the
 * access-type and eclass columns are left out and property names keep their case. Field names are
 * validated once parsing is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Primitives;

using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Queries.Definitions
{
    public class QueryFromODataURL : QueryDefinition
    {
        /// <summary>
        /// Matches method-style filters such as contains(Name, 'abc'). Group 1 is the method, group
        /// 2 the field and group 3 the text between the quotes.
        /// </summary>
        private static readonly Regex filterMethodInputRegex = new Regex(@"(\w+)\(\s*(.*),\s*'(.+)'\s*\)");
        /// <summary>
        /// Matches "field op value". Group 1 is a field, optionally $-prefixed and with one dotted
        /// part, group 2 the operator word and group 3 the rest of the clause.
        /// </summary>
        private static readonly Regex filterRegex = new Regex(@"(\$?\w*\.?\w*)\s+(\w+)\s+(.*)");
        private static readonly Regex filterNumberValueRegex = new Regex(@"([\d\.],?)");
        private static readonly Regex filterTextValueRegex = new Regex(@"('.+',?)");
        private static readonly Regex filterTextSep = new Regex(@"',\s+");

        public QueryFromODataURL(Datamodel model, string viewName, IEnumerable<KeyValuePair<string, StringValues>> queryParams = null, bool forODataEndpoint = false)
        {
            Model = model;
            View = model.FindView(viewName);
            if(forODataEndpoint)
            {
                IncludeAccessTypeColumn = false;
                IncludeEClassColumn = false;
                CamelCasePropertyNames = false;
            }
            ParseQueryParams(queryParams);
            Validate(); //Must be called to check that fields provided is in the EClass or View
        }

        private void ParseQueryParams(IEnumerable<KeyValuePair<string, StringValues>> queryParams)
        {
            if (queryParams == null) return;
           
            foreach (var param in queryParams)
            {
                foreach (var value in param.Value)
                {
                    switch (param.Key)
                    {
                        case "$top":
                            // A non-integer value raises a user-facing InvalidInput error instead
                            // of being ignored.
                            Fetch = int.TryParse(value, out var top) ? top : throw new UserMessageException(ErrorCode.InvalidInput, "$top must be a whole number: " + value);
                            break;
                        case "$skip":
                            Offset = int.TryParse(value, out var skip) ? skip : throw new UserMessageException(ErrorCode.InvalidInput, "$skip must be a whole number: " + value);
                            break;
                        case "$select":
                            // Spaces are removed before splitting, so "Name, Age" yields the
                            // fields Name and Age.
                            Columns.AddRange(value.Replace(" ", "").Split(',').Select(x => GetField(x)));
                            break;
                        case "$orderby":
                            var orders = value.Split(',').Select(x => x.Trim().Split(' '));
                            foreach (var order in orders)
                            {
                                var sort = new Sorting { Field = GetField(order[0]) };
                                // With no direction word, Sorting keeps its default of ASC, and
                                // any word other than desc (in any case) also gives ASC.
                                if (order.Length > 1)
                                {
                                    sort.Direction = order[1].ToUpperInvariant() == "DESC" ? Sorting.Dir.DESC : Sorting.Dir.ASC;
                                }
                                Sortings.Add(sort);
                            }
                            break;                            
                        case "$filter":
                            // Only lower-case " and " outside quoted text splits clauses; "or" is
                            // not split, so a clause containing it goes to GetFilter as one piece.
                            var filters = Regex.Split(value, " and (?=(?:[^']*'[^']*')*[^']*$)").Select(x => x.Trim());
                            foreach (var filter in filters)
                            {                             
                                AddFilter(GetFilter(filter), "AND");
                            }
                            break;
                    }
                }                             
            }
        }

        private Filter GetFilter(string part)
        {
            var filterMethodInputMatch = filterMethodInputRegex.Match(part);
            // The method form is tried first. For contains(Name, 'a b') the filter is field Name,
            // operator contains and value a b, and that value is not passed through GetValue.
            if (filterMethodInputMatch.Success)
            {
                var field = GetField(filterMethodInputMatch.Groups[2].ToString());
                var op = filterMethodInputMatch.Groups[1].ToString().ToLowerInvariant();
                var value = filterMethodInputMatch.Groups[3].ToString();
                return new Filter(field, op, value);
            }

            var match = filterRegex.Match(part);
            if (match.Success)
            {
                var field = GetField(match.Groups[1].ToString());
                var op = match.Groups[2].ToString().ToLowerInvariant();
                var value = match.Groups[3].ToString();
                if (op == "in")
                {
                    // For Id in (1, 2, 3) the parentheses are stripped to "1, 2, 3", which splits
                    // to 1, 2 and 3. For Name in ('a', 'b') the quote-comma separators are
                    // normalised to "'a','b'", split on "','" and stripped of quotes to a and b.
                    value = value.Trim().TrimStart('(').TrimEnd(')');
                    List<string> values = null;
                    if (filterTextValueRegex.IsMatch(value))
                    {                        
                        values = filterTextSep.Replace(value, "',").Split("','").Select(v => v.Trim().TrimStart('\'').TrimEnd('\'')).ToList();
                    }
                    else if (filterNumberValueRegex.IsMatch(value))
                    {                        
                        values = value.Split(',').Select(v => v.Trim()).ToList();                        
                    }
                    return new Filter(field, "in", values);
                }
                else
                {
                    if (value != null)
                    {
                        // Surrounding quotes are dropped, so Name eq 'abc' compares against abc.
                        value = value.Trim().TrimStart('\'').TrimEnd('\'');
                    }
                    // The unquoted literal null, in any case, becomes a null value, so e.g. "Name eq
                    // null" compares against null while "Name eq 'null'" looks for the text.
                    if (value != null && match.Groups[3].ToString().Trim().ToLowerInvariant() == "null")
                    {
                        value = null;
                    }
                    // GetValue reformats values of date-typed columns and passes others through
                    // unchanged.
                    var fieldValue = GetValue(field, value);
                    return new Filter(field, op, fieldValue);
                }
            }

            return null;
        }
    }
}
