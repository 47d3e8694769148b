/*
 * Resolves alias references in dataset queries against a chain of name-to-value scopes. The
 * innermost scope sits at index 0, and a child scope is placed in front of its parent's list.
 * Lookups search from the front, so child entries shadow parent ones. Add writes only into the
 * innermost scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Oblatec.Core.Infrastructure;
using Newtonsoft.Json.Linq;

namespace Oblatec.Core.DataAccess.Queries
{
	public class DatasetQueryScope
	{
		private static Regex reFieldLookup = new Regex(@"^\$(\w+)\.(\w+)$");
		private readonly List<Dictionary<string, object>> scopeContent;

		public DatasetQueryScope()
		{
			scopeContent = new List<Dictionary<string, object>>();
			scopeContent.Add(new Dictionary<string, object>());
		}
		
		/// <summary>
		/// The parent's dictionaries are added by reference, so later Add calls on the parent stay
		/// visible to this child.
		/// </summary>
		public DatasetQueryScope(Dictionary<string, object> childScopeContent, DatasetQueryScope parentScope)
		{
			scopeContent = new List<Dictionary<string, object>>();
			scopeContent.Add(childScopeContent);
			scopeContent.AddRange(parentScope.scopeContent);
		}
		
		public void Add(string key, object value)
		{
			scopeContent[0][key] = value;
		}
		
		private dynamic Lookup(string alias)
		{
			dynamic root = scopeContent.FirstOrDefault(x => x.ContainsKey(alias));
			if (root == null) 
			{
				throw new UserMessageException("Undefined alias: " + alias);
			}
			else
			{
				return root[alias];
			}
		}
		
		/// <summary>
		/// Expects alias.field, optionally followed by a dot-separated JSON path, and the alias
		/// must hold a List&lt;DynamicEntity&gt;. For example, samples.attributes.lot reads each
		/// entity's attributes field and selects lot from its JObject.
		/// </summary>
		public List<string> ProcessArrayLookup(string lookup)
		{
			var tokens = lookup.Split('.');
			if (tokens.Length < 2) 
			{
				throw new UserMessageException("Invalid collection reference: " + lookup);
			}
			
			string rootAlias = tokens[0];
			string fieldName = tokens[1].ToLowerInvariant();
			List<DynamicEntity> lstEntity = Lookup(rootAlias);
			
			List<string> result = new List<string>();
			if (lstEntity.Count == 0) 
			{
				return result;
			}
			
			foreach (var ent in lstEntity) 
			{
				// Single throws unless exactly one key matches the field name, compared
				// case-insensitively. Values that are neither strings nor JObjects reached through
				// a path are skipped.
				KeyValuePair<string, object> kvp = ent.Single(x => x.Key.Equals(fieldName, System.StringComparison.InvariantCultureIgnoreCase));
				string strValue = null;
				if (kvp.Value is string) 
				{
					strValue = (string) kvp.Value;
				}
				else if (tokens.Length > 2 && kvp.Value is JObject) 
				{
					// dig into
					string jsonPath = String.Join('.', tokens.Skip(2));
					strValue = (string) ((JObject) kvp.Value).SelectToken(jsonPath);
				}
				
				if (strValue != null) 
				{
					result.Add(strValue);
				}
			}
			
			return result.Distinct().ToList();
		}
		
		public DynamicEntity LookupEntity(string fieldValue)
		{
			var m = reFieldLookup.Match(fieldValue);
			if (! m.Success) 
			{
				throw new UserMessageException("Invalid lookup: " + fieldValue);
			}
			
			string rootAlias = m.Groups[1].Value;
			return Lookup(rootAlias);
		}
		
		public string ProcessLookup(string fieldValue)
		{
			// Null, empty and non-$ values pass through unchanged. Otherwise a form such as
			// $plate.Barcode returns the plate entity's Barcode field, or null if that field is
			// not a string.
			if (string.IsNullOrEmpty(fieldValue) || fieldValue[0] != '$') 
			{
				return fieldValue;
			}
			
			DynamicEntity entity = LookupEntity(fieldValue);
			var m = reFieldLookup.Match(fieldValue);
			string fieldName = m.Groups[2].Value;
			return entity.Single(x => x.Key.Equals(fieldName, System.StringComparison.InvariantCultureIgnoreCase)).Value as string;
		}
	}
}
