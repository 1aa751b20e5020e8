// Stand-in for SimpleJSON as VaM carries it (JSON.Parse, JSONNode, JSONClass, JSONArray, JSONData).
// Every value is held as its string, as VaM writes them ("true", "0.5"); the As* accessors read them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public class JSONNode
    {
        public virtual JSONNode this[int aIndex] { get { return null; } set { } }
        public virtual JSONNode this[string aKey] { get { return null; } set { } }
        public virtual string Value { get { return string.Empty; } set { } }
        public virtual int Count { get { return 0; } }
        public virtual IEnumerable<JSONNode> Childs { get { yield break; } }

        public virtual void Add(string aKey, JSONNode aItem) { }
        public virtual void Add(JSONNode aItem) { Add(null, aItem); }

        public virtual int AsInt
        {
            get { int v; return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        }

        public virtual float AsFloat
        {
            get { float v; return float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f; }
        }

        public virtual bool AsBool
        {
            get { bool v; return bool.TryParse(Value, out v) ? v : !string.IsNullOrEmpty(Value); }
        }


        public static implicit operator JSONNode(string s) { return new JSONData(s); }

        internal static string Escape(string s) { return System.Text.Json.JsonSerializer.Serialize(s); }

        public static JSONNode Parse(string aJSON)
        {
            int i = 0;
            JSONNode node = ParseValue(aJSON, ref i);
            SkipSpace(aJSON, ref i);
            if (i < aJSON.Length) throw new FormatException("JSON Parse: unexpected '" + aJSON[i] + "' at " + i);
            return node;
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON Parse: '" + c + "' expected at " + i);
            i++;
        }

        private static JSONNode ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON Parse: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var obj = new JSONClass();
                i++;
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                while (true)
                {
                    SkipSpace(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("JSON Parse: key expected at " + i);
                    string key = ParseString(s, ref i);
                    Expect(s, ref i, ':');
                    obj.Add(key, ParseValue(s, ref i));
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var arr = new JSONArray();
                i++;
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return arr; }
                while (true)
                {
                    arr.Add(ParseValue(s, ref i));
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return arr;
                }
            }
            if (c == '"') return new JSONData(ParseString(s, ref i));
            int start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.')) i++;
            if (i == start) throw new FormatException("JSON Parse: unexpected '" + c + "' at " + i);
            return new JSONData(s.Substring(start, i - start));
        }

        private static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON Parse: unterminated string");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("JSON Parse: unterminated string");
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("JSON Parse: bad \\u escape");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> m_List = new List<JSONNode>();

        public override JSONNode this[int aIndex]
        {
            // An index outside the list gives a true null here. SimpleJSON returns a lazy-creator
            // node that compares equal to null but still answers Value with an empty string, so
            // reading Value or an As* accessor on it throws in this stub.
            get { return aIndex >= 0 && aIndex < m_List.Count ? m_List[aIndex] : null; }
            set { if (aIndex >= 0 && aIndex < m_List.Count) m_List[aIndex] = value; else m_List.Add(value); }
        }

        public override int Count { get { return m_List.Count; } }
        public override IEnumerable<JSONNode> Childs { get { return m_List; } }
        public override void Add(string aKey, JSONNode aItem) { m_List.Add(aItem); }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (JSONNode n in m_List) parts.Add(n == null ? "null" : n.ToString());
            return "[" + string.Join(", ", parts) + "]";
        }
    }

    public class JSONClass : JSONNode
    {
        private readonly Dictionary<string, JSONNode> m_Dict = new Dictionary<string, JSONNode>();

        public override JSONNode this[string aKey]
        {
            // A missing key gives a true null here. SimpleJSON's JSONClass returns a lazy-creator
            // node instead, which compares equal to null but has an empty Value. So
            // jc["missing"].Value, AsInt or AsBool throw NullReferenceException in this stub
            // instead of giving an empty string, 0 or false.
            get { JSONNode n; return m_Dict.TryGetValue(aKey, out n) ? n : null; }
            set { m_Dict[aKey] = value; }
        }

        public override int Count { get { return m_Dict.Count; } }
        public override IEnumerable<JSONNode> Childs { get { return m_Dict.Values; } }
        public IEnumerable<string> Keys { get { return m_Dict.Keys; } }
        public override void Add(string aKey, JSONNode aItem) { m_Dict[aKey ?? Guid.NewGuid().ToString()] = aItem; }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in m_Dict) parts.Add(Escape(kv.Key) + ": " + (kv.Value == null ? "null" : kv.Value.ToString()));
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    public class JSONData : JSONNode
    {
        private string m_Data;

        public JSONData(string aData) { m_Data = aData; }

        public override string Value { get { return m_Data; } set { m_Data = value; } }
        public override string ToString() { return Escape(m_Data ?? string.Empty); }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON) { return JSONNode.Parse(aJSON); }
    }
}
