using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Model;

namespace Oblatec.Core.DataAccess.Queries
{
    /// <summary>
    /// One row or entity as a field map whose keys ignore case, so "eClass", "EClass" and "eclass"
    /// are the same field. ID and AccessType are fields too ("id", "accessType"). It serialises to
    /// JSON as a plain object; Table and State are not serialised.
    /// </summary>
    public class DynamicEntity : Dictionary<string, object>
    {
        /// <summary>The save code spells the states several ways; each spelling has one value.</summary>
        public enum EntityState
        {
            None,
            NEW, Insert = NEW,
            UPDATED, Update = UPDATED, update = UPDATED
        }

        public DynamicEntity() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public DynamicEntity(Datamodel.Table table, EntityState state = EntityState.None) : this()
        {
            Table = table;
            State = state;
        }

        public Datamodel.Table Table { get; set; }

        public EntityState State { get; set; }

        public string ID
        {
            get => Value<string>("id");
            set => this["id"] = value;
        }

        public string AccessType
        {
            get => Value<string>("accessType");
            set => this["accessType"] = value;
        }

        /// <summary>True when the field is present, even with a null value.</summary>
        public bool HasField(string name) => ContainsKey(name);

        /// <summary>The field's value, with JSON values unwrapped; null when it is missing.</summary>
        public object Value(string name)
        {
            if (!TryGetValue(name, out var value))
                return null;
            return value is JValue jValue ? jValue.Value : value;
        }

        /// <summary>
        /// The field's value converted to T; default when it is missing or null. Strings are parsed
        /// as JSON for JArray and JObject, and as base64 for byte[].
        /// </summary>
        public T Value<T>(string name)
        {
            var value = Value(name);
            if (value == null)
                return default;
            if (value is T typed)
                return typed;
            if (typeof(T) == typeof(string))
                return (T)(object)(value is JToken token ? token.ToString(Formatting.None) : Convert.ToString(value, CultureInfo.InvariantCulture));
            if (typeof(T) == typeof(byte[]) && value is string base64)
                return (T)(object)Convert.FromBase64String(base64);
            if (typeof(JToken).IsAssignableFrom(typeof(T)))
                return (T)(object)(value is string json ? JToken.Parse(json) : JToken.FromObject(value));
            if (value is JToken jToken)
                return jToken.ToObject<T>();
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
