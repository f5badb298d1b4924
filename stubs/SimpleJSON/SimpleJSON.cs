// Stand-in for the SimpleJSON library (not available here): the classes TConnectCommunicator uses,
// handing on to Newtonsoft.Json. A missing key or a JSON null reads as a node that equals null and
// converts to a null string; values convert to their text (numbers in the invariant culture).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>The node for the text; null for empty text. Malformed text throws.</summary>
        public static JSONNode Parse(string aJSON)
        {
            if (string.IsNullOrWhiteSpace(aJSON))
            {
                return null;
            }
            using (var reader = new JsonTextReader(new StringReader(aJSON)))
            {
                // Dates stay text, as the callers parse them themselves.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JSONNode.Wrap(JToken.ReadFrom(reader));
            }
        }
    }

    public class JSONNode
    {
        internal JToken m_oToken;

        internal JSONNode(JToken oToken)
        {
            m_oToken = oToken;
        }

        internal static JSONNode Wrap(JToken oToken)
        {
            if (oToken == null || oToken.Type == JTokenType.Null || oToken.Type == JTokenType.Undefined)
            {
                return new JSONNode(null);
            }
            if (oToken is JObject)
            {
                return new JSONClass((JObject)oToken);
            }
            if (oToken is JArray)
            {
                return new JSONArray((JArray)oToken);
            }
            return new JSONData((JValue)oToken);
        }

        internal bool IsMissing
        {
            get { return m_oToken == null; }
        }

        /// <summary>
        /// Read-only here; SimpleJSON's indexers also have a setter, and assigning through a
        /// missing key there creates the entry.
        /// </summary>
        public virtual JSONNode this[string aKey]
        {
            get
            {
                JObject oObject = m_oToken as JObject;
                return Wrap(oObject == null ? null : oObject[aKey]);
            }
        }

        public virtual JSONNode this[int aIndex]
        {
            get
            {
                JArray oArray = m_oToken as JArray;
                return Wrap(oArray == null || aIndex < 0 || aIndex >= oArray.Count ? null : oArray[aIndex]);
            }
        }

        public virtual int Count
        {
            get { return 0; }
        }

        /// <summary>The text of a value; null when missing; the JSON text of an object or array.</summary>
        public string Value
        {
            get
            {
                if (m_oToken == null)
                {
                    return null;
                }
                JValue oValue = m_oToken as JValue;
                if (oValue == null)
                {
                    // An object or array gives its JSON text here, where SimpleJSON gives an empty
                    // string.
                    return m_oToken.ToString(Formatting.None);
                }
                if (oValue.Value is bool)
                {
                    return (bool)oValue.Value ? "true" : "false";
                }
                IFormattable oFormattable = oValue.Value as IFormattable;
                return oFormattable != null ? oFormattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(oValue.Value);
            }
        }

        public JSONArray AsArray
        {
            get { return this as JSONArray; }
        }

        public bool AsBool
        {
            get
            {
                bool bValue;
                // Text that is neither true nor false gives false here; SimpleJSON gives true for
                // any other non-empty text.
                return bool.TryParse(Value, out bValue) && bValue;
            }
        }

        public int AsInt
        {
            get
            {
                int nValue;
                return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out nValue) ? nValue : 0;
            }
        }

        public long AsInt64
        {
            get
            {
                long nValue;
                return long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out nValue) ? nValue : 0;
            }
        }

        public static implicit operator string(JSONNode oNode)
        {
            return (object)oNode == null ? null : oNode.Value;
        }

        static bool IsNull(object o)
        {
            return o == null || (o is JSONNode && ((JSONNode)o).IsMissing);
        }

        public static bool operator ==(JSONNode a, object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b) || a.Equals(b);
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !(a == b);
        }

        /// <summary>Equal to null when missing, to a string with the same text, or to a node with equal JSON.</summary>
        public override bool Equals(object obj)
        {
            // Compares content here, a string by its text and a node by its JSON; SimpleJSON
            // compares nodes by reference, so == between two distinct but equal nodes is false
            // there.
            if (IsNull(obj))
            {
                return IsMissing;
            }
            if (obj is string)
            {
                return Value == (string)obj;
            }
            JSONNode oOther = obj as JSONNode;
            return oOther != null && !IsMissing && JToken.DeepEquals(m_oToken, oOther.m_oToken);
        }

        public override int GetHashCode()
        {
            return m_oToken == null ? 0 : m_oToken.ToString(Formatting.None).GetHashCode();
        }

        /// <summary>The JSON text; empty when missing.</summary>
        public override string ToString()
        {
            return m_oToken == null ? string.Empty : m_oToken.ToString(Formatting.None);
        }
    }

    public class JSONData : JSONNode
    {
        public JSONData(string aData) : base(new JValue(aData))
        {
        }

        internal JSONData(JValue oValue) : base(oValue)
        {
        }
    }

    public class JSONClass : JSONNode
    {
        public JSONClass() : base(new JObject())
        {
        }

        internal JSONClass(JObject oObject) : base(oObject)
        {
        }

        public override int Count
        {
            get { return ((JObject)m_oToken).Count; }
        }

        public void Add(string aKey, JSONNode aItem)
        {
            ((JObject)m_oToken)[aKey] = aItem == null || aItem.IsMissing ? JValue.CreateNull() : aItem.m_oToken;
        }
    }

    public class JSONArray : JSONNode, IEnumerable<JSONNode>
    {
        public JSONArray() : base(new JArray())
        {
        }

        internal JSONArray(JArray oArray) : base(oArray)
        {
        }

        public override int Count
        {
            get { return ((JArray)m_oToken).Count; }
        }

        public void Add(JSONNode aItem)
        {
            ((JArray)m_oToken).Add(aItem == null || aItem.IsMissing ? JValue.CreateNull() : aItem.m_oToken);
        }

        public IEnumerator<JSONNode> GetEnumerator()
        {
            foreach (JToken oToken in (JArray)m_oToken)
            {
                yield return Wrap(oToken);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
