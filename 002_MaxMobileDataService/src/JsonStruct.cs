/*
 * Parses a tokenized JSON request into a tree of JsonNode values and writes such trees back out as
 * JSON text. Each node pairs a type tag (STRING, ARRAY, NAMEVALUE or NULL) with a value whose
 * runtime class must match it: a string, a List<JsonNode>, a Dictionary<string, JsonNode> or null.
 * Parsing is recursive descent over the Token list, with every nested constructor advancing one
 * shared position passed by ref. The indexers, Count and stringValue return null or 0 instead of
 * throwing when the node has the wrong type.
 */
using System.Collections.Generic;
using System.Text;

namespace MaxMobileDataService
{
    /// <summary>
    /// This is an internal JSON request representation.
    /// </summary>
    public class JsonStruct
    {
        public JsonNode root;

        /// <summary>
        /// Parsing starts at token 0 and builds only the first value, ignoring any tokens after it.
        /// An empty token list gives a NULL root.
        /// </summary>
        public JsonStruct(string request)
        {
            List<Token> tokens = Tokenizer.Tokenize(request);
            int pos = 0;
            root = new JsonNode(tokens, ref pos);
        }
    }

    public class JsonNode
    {
        private ObjectType type;
        private object value;

        /* 
         * Given a known node, and a key, check that the node exists, is a NAMEVALUE, and 
         * contains the key mapping to a non-null STRING value, return the string, else null.
         */
        public static string getJsonString(JsonNode node, string key) {
            if (node==null) 
                return null;
            JsonNode testnode = node[key];
            if (testnode==null) 
                return null;
            return testnode.stringValue;
        }

        /* 
         * Given a known node, and a key, check that the node exists, is a NAMEVALUE, and 
         * contains the key mapping to a non-null STRING value, set it to newValue
         */
        public static void setJsonString(JsonNode node, string key, string nvalue) {
            if (node == null)
                return;
            JsonNode testnode = node[key];
            if (testnode == null || testnode.stringValue == null)
                return;
            // Only a node that already holds a string is replaced, and its type stays STRING.
            // nvalue therefore needs to be a string for the casts in ToString and stringValue to
            // succeed.
            testnode.setValue(nvalue);
        }

        // STRING
        public JsonNode(string s)
        {
            type = ObjectType.STRING;
            value = s;
        }

        // ARRAY
        public JsonNode(List<JsonNode> a)
        {
            type = ObjectType.ARRAY;
            value = a;
        }

        /// <summary>
        /// Wraps each string in its own STRING node, so the result serializes as an array of string
        /// literals.
        /// </summary>
        public JsonNode(List<string> a)
        {
            type = ObjectType.ARRAY;
            List<JsonNode> list = new List<JsonNode>();
            foreach (string s in a) {
                list.Add(new JsonNode(s));
            }
            value = list;
        }

        public JsonNode(Dictionary<string, JsonNode> p)
        {
            type = ObjectType.NAMEVALUE;
            value = p;
        }

        // Analyze the list of tokens from pos, construct the
        // object and return it, with pos set to the lookahead
        // position.
        public JsonNode(List<Token> tokens, ref int pos)
        {
            // Running out of tokens yields a NULL node and leaves pos where it was.
            if (pos >= tokens.Count)
            {
                type = ObjectType.NULL;
                value = null;
                return;
            }

            switch (tokens[pos].id)
            {
                case TokenType.OPEN_BRACE:
                    type = ObjectType.NAMEVALUE;
                    Dictionary<string, JsonNode> dict = new Dictionary<string, JsonNode>();
                    pos++;
                    bool done = false;
                    // Each pass consumes at least one token. A CLOSE_BRACE ends the object and a
                    // STRING followed by a COLON starts a member. Any other token, or a STRING not
                    // followed by a COLON, is consumed and dropped. A comma after a member is
                    // optional.
                    while (pos < tokens.Count && !done)
                    {
                        Token token = tokens[pos];
                        pos++;
                        if (token.id == TokenType.CLOSE_BRACE)
                        {
                            done = true;
                        }
                        else if (token.id == TokenType.STRING && pos < tokens.Count)
                        {
                            Token t2 = tokens[pos];
                            pos++;
                            if (t2.id == TokenType.COLON && pos < tokens.Count)
                            {
                                JsonNode member = new JsonNode(tokens, ref pos);
                                // An unterminated object or array simply ends at the last token. A
                                // repeated key keeps its last value.
                                dict[token.value] = member;
                                // Lookahead only: a comma is consumed here, and any other token is
                                // left for the next pass.
                                if (pos < tokens.Count)
                                {
                                    t2 = tokens[pos];
                                    if (t2.id == TokenType.COMMA)
                                    {
                                        pos++;
                                    }
                                }
                            }
                        }
                    }
                    value = dict;
                    return;
                case TokenType.OPEN_SQUARE:
                    type = ObjectType.ARRAY;
                    List<JsonNode> array = new List<JsonNode>();
                    pos++;
                    bool found_end = false;
                    // Elements need not be separated by commas. A stray comma in element position
                    // parses as a NULL element, because it falls through to the default case
                    // below.
                    while (pos < tokens.Count && !found_end)
                    {
                        Token token = tokens[pos];
                        if (token.id == TokenType.CLOSE_SQUARE)
                        {
                            found_end = true;
                            pos++;
                        }
                        else
                        {
                            JsonNode element = new JsonNode(tokens, ref pos);
                            array.Add(element);
                            if (pos < tokens.Count)
                            {
                                Token t2 = tokens[pos];
                                if (t2.id == TokenType.COMMA)
                                {
                                    pos++;
                                }
                            }
                        }
                    }
                    value = array;
                    return;
                // In value position a CLOSE_BRACE, like any unhandled token, becomes a NULL node
                // and is consumed by the pos++ below.
                case TokenType.CLOSE_BRACE:
                    break;
                case TokenType.STRING:
                    type = ObjectType.STRING;
                    value = tokens[pos].value;
                    pos++;
                    return;
            }

            // NULL
            type = ObjectType.NULL;
            value = null;
            pos++;
        }

        /// <summary>
        /// The node as JSON text.
        /// </summary>
        public string JsonStringify()
        {
            return ToString();
        }

        /// <summary>
        /// Return a JSON string representation of the internal structure, including
        /// inverting escapes where necessary.
        /// </summary>
        /// <returns>
        /// A JSON string representation
        /// </returns>
        public override string ToString()
        {
            switch (type)
            {
                case ObjectType.STRING:
                    string t = (string)value;
                    // Backslashes are doubled first so the backslashes added by the later
                    // replacements are not doubled again. For example, a"b becomes "a\"b".
                    t = t.Replace("\\", "\\\\");
                    t = t.Replace("\"", "\\\"");
                    t = t.Replace("\n", "\\n");
                    t = t.Replace("\r", "\\r");
                    return "\"" + t + "\"";

                case ObjectType.NAMEVALUE:
                    StringBuilder nsb = new StringBuilder();
                    nsb.Append('{');
                    Dictionary<string, JsonNode> dict = (Dictionary<string, JsonNode>)value;
                    int nsize = dict.Count;
                    int nindex = 0;
                    foreach (string key in dict.Keys)
                    {
                        nsb.Append('"');
                        nsb.Append(key);
                        nsb.Append("\":");
                        nsb.Append(dict[key].ToString());
                        nindex++;
                        if (nindex < nsize)
                        {
                            nsb.Append(',');
                        }
                    }
                    nsb.Append('}');
                    return nsb.ToString();

                case ObjectType.ARRAY:
                    StringBuilder sb = new StringBuilder();
                    List<JsonNode> array = (List<JsonNode>)value;
                    int size = array.Count;
                    // An empty array is written as the empty string literal "" rather than as [].
                    if (size == 0) {
                        sb.Append("\"\"");
                    } 
                    else {
                        sb.Append('[');
                        int index = 0;
                        foreach (JsonNode o in array) {
                            sb.Append(o.ToString());
                            index++;
                            if (index < size) {
                                sb.Append(',');
                            }
                        }
                        sb.Append(']');
                    }
                    return sb.ToString();

                default:
                    // NULL nodes are written as {}.
                    return "{}";
            }
        }

        /* 
         * Get the node value for a key, or null if not available
         */
        public JsonNode this [string stringKey]
        {
            get
            {
                // A missing key, or a node that is not an object, gives null instead of an
                // exception.
                if (type == ObjectType.NAMEVALUE && value != null)
                {
                    Dictionary<string, JsonNode> dict = (Dictionary<string, JsonNode>)value;
                    if (!dict.ContainsKey(stringKey))
                    {
                        return null;
                    }
                    return dict[stringKey];
                }
                return null;
            }
        }

        public List<string> GetKeyList() {
            // Returns a new list, so changing it does not change the node's keys. Non-object nodes
            // give null.
            if (type == ObjectType.NAMEVALUE && value != null) {
                Dictionary<string, JsonNode> dict = (Dictionary<string, JsonNode>)value;
                List<string> lst = new List<string>();
                foreach (string s in dict.Keys)
                    lst.Add(s);
                return lst;
            }
            return null;
        }

        /* 
         * Get the node value for an index, or null if not available
         */
        public JsonNode this[int index]
        {
            get
            {
                // A negative or out-of-range index, or a node that is not an array, gives null.
                if (type == ObjectType.ARRAY && value != null)
                {
                    List<JsonNode> array = (List<JsonNode>)value;
                    if (index < 0 || index >= array.Count)
                    {
                        return null;
                    }
                    return array[index];
                }
                return null;
            }
        }

        /* 
         * Get the number of elements if the value is an array, else 0
         */
        public int Count
        {
            get
            {
                if (value == null)
                {
                    return 0;
                }
                switch (type)
                {
                    case ObjectType.ARRAY:
                        List<JsonNode> array = (List<JsonNode>)value;
                        return array.Count;

                    default:
                        return 0;
                }
            }
        }

        /* 
         * Get the string if the value is a string
         */
        public string stringValue
        {
            get
            {
                if (type == ObjectType.STRING)
                {
                    return (string)value;
                }
                return null;
            }
        }

        /// <summary>
        /// Replaces the value without changing the type tag. The new value must match the node's
        /// type, or the casts in ToString and the accessors throw.
        /// </summary>
        public void setValue(object newValue)
        {
            value = newValue;
        }
    }
}
