/*
 * Builds trees of BsonElement nodes in two ways. BsonWriter grows a tree from a sequence of begin,
 * value and close calls and forwards each call to an optional next ReadOptions. MarkupParser reads
 * JSON-like text with a character state machine and hands each nested object or array to a fresh
 * parser. The text may contain shell-style helpers such as ObjectId(...), ISODate(...),
 * BinData(...) and /regex/ literals. BsonElement is the node type both use, with a parent link, a
 * lazily created child list, a name, a value, a BSON type code and a subtype. ErrorCatalog maps
 * message keys to text for the current language.
 */
using System;
using System.Globalization;

namespace App.Serialization
{
    /// <summary>
    /// Keeps a cursor, current, into the tree it grows: BeginElement descends into a new child,
    /// CloseElement climbs back to the parent, and value calls store into the element under the
    /// cursor. After updating the tree, every callback passes the same call unchanged to next when
    /// one is set, so writers can be chained.
    /// </summary>
    internal sealed class BsonWriter : ReadOptions
    {
        /// <summary>
        /// Created with this writer; WriteBytes hands it raw bytes, and WriteName reads its current
        /// type and subtype.
        /// </summary>
        private BsonDecoder decoder;

        /// <summary>
        /// Starts as an unnamed placeholder that becomes the top node of the tree; it turns null
        /// only when CloseElement climbs past that top node.
        /// </summary>
        private BsonElement current;

        /// <summary>
        /// Optional downstream receiver; null ends the chain, and each callback checks for it
        /// before forwarding.
        /// </summary>
        private ReadOptions next;

        public BsonWriter(ReadOptions next)
        {
            this.decoder = new BsonDecoder(this);
            this.current = new BsonElement();
            this.next = next;
        }

        /// <summary>
        /// Makes a writer that only builds the tree and forwards nothing.
        /// </summary>
        public BsonWriter()
            : this(null)
        {
        }

        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            // Offset and count go straight to the decoder; this method does not touch the tree
            // itself.
            this.decoder.Feed(buffer, offset, count);
        }

        /// <summary>
        /// Returns the child list of the node one level above the cursor, or of the cursor itself
        /// when it has no parent. Once all elements are closed the cursor is back on the top
        /// placeholder, so the top-level elements come back. That list is null if nothing was ever
        /// attached, because BsonElement creates it only on the first AddChild.
        /// </summary>
        public WrappedList<BsonElement> GetChildren()
        {
            // A null cursor yields a new empty list instead of null.
            if (this.current == null)
                return new WrappedList<BsonElement>();
            else
            {
                BsonElement root = BsonWriter.GetParentOrSelf(this.current);
                return root.GetChildList();
            }
        }

        public void WriteName(string value)
        {
            this.current.Value = value;
            // Type 5 is binary in BSON; for it the decoder's current subtype is also copied onto
            // the element, narrowed to a byte.
            if (this.decoder.GetCurrentType() == 5)
                this.current.Subtype = (byte)this.decoder.GetCurrentSubtype();
            if (this.next == null)
                return;
            this.next.WriteName(value);
        }

        public void CloseElement(string name)
        {
            // Moves the cursor to the parent; the name argument is not checked against the element
            // being closed, only forwarded.
            this.current = this.current.Parent;
            if (this.next == null)
                return;
            this.next.CloseElement(name);
        }

        /// <summary>
        /// Stores nothing in the tree; the call is only forwarded.
        /// </summary>
        public void WriteReference(int type, string value)
        {
            if (this.next == null)
                return;
            this.next.WriteReference(type, value);
        }

        /// <summary>
        /// Creates a node named and typed from the arguments, links it under the cursor and makes
        /// it the new cursor, so values written before the matching CloseElement land on it. E.g.
        /// BeginElement("a",3), BeginElement("b",16), WriteInt32(5), CloseElement, CloseElement
        /// leaves a under the top node and b, holding 5, under a.
        /// </summary>
        public void BeginElement(string name, int type)
        {
            BsonElement element = new BsonElement();
            element.Name = name;
            element.TypeCode = (byte)type;
            // With a null cursor the new node stays unattached and becomes the root of a separate
            // tree.
            if (this.current != null)
                BsonWriter.Attach(this.current, element);
            this.current = element;
            if (this.next == null)
                return;
            this.next.BeginElement(name, type);
        }

        public void WriteInt64(long value)
        {
            this.current.Value = value;
            if (this.next == null)
                return;
            this.next.WriteInt64(value);
        }

        public void WriteInt32(int value)
        {
            this.current.Value = value;
            if (this.next == null)
                return;
            this.next.WriteInt32(value);
        }

        public void WriteDecimal(Decimal? value)
        {
            // A null decimal leaves any earlier value in place but is still forwarded.
            if (value.HasValue)
                this.current.Value = value;
            if (this.next == null)
                return;
            this.next.WriteDecimal(value);
        }

        public void WriteDouble(double? value)
        {
            // Same null rule as WriteDecimal.
            if (value.HasValue)
                this.current.Value = value;
            if (this.next == null)
                return;
            this.next.WriteDouble(value);
        }

        public void WriteBoolean(bool value)
        {
            this.current.Value = value;
            if (this.next == null)
                return;
            this.next.WriteBoolean(value);
        }

        /// <summary>
        /// Goes up at most one level, not to the top of the tree.
        /// </summary>
        private static BsonElement GetParentOrSelf(BsonElement element)
        {
            if (element.Parent != null)
                return element.Parent;
            return element;
        }

        /// <summary>
        /// Sets both links; CloseElement relies on Parent to climb back to this node.
        /// </summary>
        private static void Attach(BsonElement parent, BsonElement child)
        {
            parent.AddChild(child);
            child.Parent = parent;
        }
    }

    /// <summary>
    /// Tree node shared by the writer and the parser. Name is the key, or the index text for array
    /// items; TypeCode is the BSON type; Subtype is used for binary; Value is the payload, which
    /// the parser always stores as text.
    /// </summary>
    internal sealed class BsonElement
    {
        /// <summary>
        /// AddChild does not set this link, so every caller that attaches a node assigns it
        /// separately.
        /// </summary>
        public BsonElement Parent;
        private WrappedList<BsonElement> children;
        public string Name;
        public object Value;
        public byte TypeCode;
        public byte Subtype;

        public int GetChildCount()
        {
            return this.children != null ? this.children.GetItemCount() : 0;
        }

        public void AddChild(BsonElement child)
        {
            // The list is created on the first child, so a childless node has no list at all.
            if (this.children == null)
                this.children = new WrappedList<BsonElement>();
            this.children.Add(child);
        }

        public void ClearChildren()
        {
            // No-op for a node that never had children; otherwise the list object is kept, so
            // GetChildList returns an empty list afterwards, not null.
            if (this.children == null)
                return;
            this.children.Clear();
        }

        public BsonElement GetChildAt(int index)
        {
            // Returns null when there is no child list; index checks are left to
            // WrappedList.GetItemAt.
            if (this.children == null)
                return null;
            else
                return this.children.GetItemAt(index);
        }

        public WrappedList<BsonElement> GetChildList()
        {
            // Returns the live list, or null before the first AddChild; changes made through it
            // change this node.
            return this.children;
        }

        /// <summary>
        /// Linear scan that returns the first child whose name equals name by ordinal,
        /// case-sensitive comparison; a later child with the same name is never returned. name must
        /// not be null, since Equals is called on it.
        /// </summary>
        public BsonElement FindChildByName(string name)
        {
            if (this.children == null)
                return null;
            for (int index = 0; index < this.children.GetItemCount(); ++index)
            {
                BsonElement child = this.children.GetItemAt(index);
                if (name.Equals(child.Name))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Parses with options 0 and returns an object (type 3) or array (type 4) node, or null
        /// when the text never contains '{' or '['.
        /// </summary>
        public static BsonElement Parse(string text)
        {
            MarkupParser parser = new MarkupParser(0);
            parser.ParseText(text);
            return parser.GetRoot();
        }
    }

    /// <summary>
    /// State machine over the text: 101 waits for the opener, 201, 202 and 302 read an object key
    /// and its colon, 401 and 402 read an object value, 501 and 502 read an array item, and 102
    /// means the closer has been consumed. Value text is gathered in buffer and classified
    /// afterwards by CreateElement.
    /// </summary>
    internal sealed class MarkupParser
    {
        /// <summary>
        /// Function names recognised in values; CreateElement matches them exactly and
        /// case-sensitively.
        /// </summary>
        public static string ObjectIdTag = "ObjectId";
        public static string IsoDateTag = "ISODate";
        public static string TimestampTag = "Timestamp";
        public static string NumberLongTag = "NumberLong";
        public static string NumberIntTag = "NumberInt";
        public static string BinDataTag = "BinData";
        public static string NullLiteral = "null";
        public static string UndefinedLiteral = "UNDEFINED";
        public static string TrueLiteral = "true";
        public static string FalseLiteral = "false";
        private string text;
        private int options;
        private int state = 0;
        /// <summary>
        /// '\0' outside quotes; otherwise the quote that opened the current key or value, which
        /// only the same character closes.
        /// </summary>
        private char quoteChar = '\0';
        /// <summary>
        /// Depth of unquoted parentheses in the current value; commas and closers act as separators
        /// only at depth 0, so a helper's argument may contain commas.
        /// </summary>
        private int parenDepth = 0;
        /// <summary>
        /// 0 outside a regex, 1 while on the opening slash, 2 inside until an unescaped closing
        /// slash.
        /// </summary>
        private int regexState = 0;
        /// <summary>
        /// Inside a regex, true right after an odd run of backslashes, so an escaped slash does not
        /// end the regex.
        /// </summary>
        private bool escaped = false;
        private BsonElement root = null;
        private int position = 0;
        private TextBuilder buffer = new TextBuilder();
        private string currentKey = null;
        /// <summary>
        /// Holds a nested object or array parsed for the current member or item. When set, it is
        /// used instead of the buffered text, and any characters between the nested closer and the
        /// separator are buffered but ignored.
        /// </summary>
        private object pendingValue = null;

        public MarkupParser(int options)
        {
            this.options = options;
        }

        public BsonElement GetRoot()
        {
            return this.root;
        }

        public int GetPosition()
        {
            return this.position;
        }

        public void ParseText(string text)
        {
            this.ParseFrom(text, 0);
        }

        /// <summary>
        /// Always resets state to 101, so the scan starts at the first '{' or '[' at or after
        /// start. The stop check runs before each character, after position has already advanced,
        /// so position ends one past the closer or at the text length. E.g. for {a:1} from 0, the
        /// '}' at index 4 sets 102, position becomes 5 and the loop ends.
        /// </summary>
        public void ParseFrom(string text, int
      start)
        {
            this.state = 101;
            this.text = text;
            int length = text.Length;
            this.position = start;
            while (this.position < length)
            {
                if (this.state == 102)
                    break;
                this.ProcessChar(text[this.position]);
                ++this.position;
            }
        }

        protected internal void ProcessChar(char ch)
        {
            // Depends on text and position set by ParseFrom, because a nested '{' or '[' restarts
            // scanning from position.
            this.HandleChar(ch);
        }

        private void HandleChar(char ch)
        {
            switch (this.state)
            {
                // Any other character before the opener, not only a blank, is skipped.
                case 101:
                    if (MarkupParser.IsWhitespace(ch))
                        break;
                    // '{' and '[' each replace the root with a fresh object or
                    // array element.
                    if (ch == '{')
                    {
                        this.state = 201;
                        this.StartObject();
                        break;
                    }
                    else
                    {
                        if (ch != '[')
                            break;
                        this.state = 501;
                        this.StartArray();
                        break;
                    }
                // Reached only through a direct ProcessChar call, since ParseFrom stops in this
                // state; further input is ignored.
                case 102:
                    break;
                // Expects a key or '}'. A quote starts a quoted key, and '}' ends the object,
                // which covers {} and a trailing comma. Any other character starts an unquoted key
                // and is handled again in 202 as its first character.
                case 201:
                    if (MarkupParser.IsWhitespace(ch))
                        break;
                    if (MarkupParser.IsQuote(ch))
                    {
                        this.state = 202;
                        this.quoteChar = ch;
                        this.TakeBuffer();
                        break;
                    }
                    else
                    {
                        if (ch == '}')
                        {
                            this.state = 102;
                            break;
                        }
                        this.state = 202;
                        this.quoteChar = char.MinValue;
                        this.TakeBuffer();
                        goto case 202;
                    }
                // A quoted key ends only at its own quote, so a colon or the other quote kind
                // stays in it; e.g. 'a:b': 1 gives the key a:b. An unquoted key ends at the first
                // colon, which is passed on to 302 to be consumed, and keeps inner blanks until
                // AddMember trims it.
                case 202:
                    if (MarkupParser.IsQuote(ch) && ch == this.quoteChar)
                    {
                        this.currentKey = this.TakeBuffer();
                        this.state = 302;
                        this.quoteChar = char.MinValue;
                        break;
                    }
                    else
                    {
                        if (MarkupParser.IsColon(ch) && this.quoteChar == '\0')
                        {
                            this.currentKey = this.TakeBuffer();
                            this.state = 302;
                            goto case 302;
                        }
                        this.AppendChar(ch);
                        break;
                    }
                // Blanks between the key and the colon are skipped; anything else throws
                // JsonMarkupException with the text Invalid JSON markup. Expects a colon.
                case 302:
                    if (MarkupParser.IsWhitespace(ch))
                        break;
                    if (MarkupParser.IsColon(ch))
                    {
                        this.state = 401;
                        break;
                    }
                    else
                    {
                        this.Fail("Expects a colon.");
                        break;
                    }
                // Skips blanks before the value, clears the buffer and lets 402 handle the first
                // character; only a value whose first character is '/' is scanned as a regex.
                case 401:
                    if (MarkupParser.IsWhitespace(ch))
                        break;
                    if (ch == '/')
                        this.regexState = 1;
                    this.state = 402;
                    this.TakeBuffer();
                    goto case 402;
                // Quote characters are buffered and toggle quoteChar, and parentheses outside
                // quotes change parenDepth. A ',' or '}' at depth 0 outside quotes ends the
                // member: ',' returns to 201 for the next key, and '}' ends the object.
                case 402:
                    if (this.regexState == 0)
                    {
                        bool[] found = new bool[1];
                        bool inQuote = this.quoteChar != '\0';
                        object obj = null;
                        // A '{' or '[' outside quotes is parsed by a nested parser, which also
                        // moves position to its closer; the returned element waits in pendingValue
                        // until the separator arrives.
                        if (!inQuote)
                            obj = this.TryParseNested(ch, found);
                        if (found[0])
                        {
                            this.pendingValue = obj;
                            break;
                        }
                        else
                        {
                            if (MarkupParser.IsQuote(ch))
                            {
                                // Only the quote that opened the string closes it, so a
                                // double-quoted it's keeps its apostrophe as text.
                                if (this.quoteChar == '\0')
                                    this.quoteChar = ch;
                                else if (this.quoteChar == ch)
                                    this.quoteChar = char.MinValue;
                            }
                            else if (ch == '(' && !inQuote)
                            {
                                ++this.parenDepth;
                            }
                            else
                            {
                                if (ch == ')' && !inQuote)
                                    --this.parenDepth;
                            }
                            // E.g. in {d: BinData(0,'x'), n: 1} the comma inside the parentheses
                            // is buffered at depth 1, and the comma after ')' adds member d.
                            if (ch == ',' && this.parenDepth == 0 && !inQuote)
                            {
                                this.state = 201;
                                this.AddMember(this.currentKey, this.pendingValue == null ? this.TakeBuffer() : this.pendingValue);
                                this.pendingValue = null;
                                break;
                            }
                            else if (ch == '}' && this.parenDepth == 0 && !inQuote)
                            {
                                this.state = 102;
                                this.AddMember(this.currentKey, this.pendingValue == null ? this.TakeBuffer() : this.pendingValue);
                                this.pendingValue = null;
                                break;
                            }
                            else
                            {
                                this.AppendChar(ch);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Regex scanning buffers every character, slashes included, and ignores
                        // separators. The opening slash moves regexState from 1 to 2; after that
                        // an unescaped '/' returns it to 0, and each backslash flips escaped. So
                        // /a,b/ stays one value, and /a\/b/ runs on past the escaped slash.
                        this.AppendChar(ch);
                        if (this.regexState == 2)
                        {
                            if (!this.escaped && ch == '/')
                                this.regexState = 0;
                            if (ch == '\\')
                                this.escaped = !this.escaped;
                            else
                                this.escaped = false;
                        }
                        if (this.regexState != 1)
                            break;
                        this.regexState = 2;
                        break;
                    }
                // Expects the start of an array item; as in state 401, a leading '/' starts a
                // regex item.
                case 501:
                    if (MarkupParser.IsWhitespace(ch))
                        break;
                    // A closing bracket where an item is expected ends the array, which covers
                    // both [] and a trailing comma before the closer.
                    if (ch == ']')
                    {
                        this.state = 102;
                        break;
                    }
                    if (ch == '/')
                        this.regexState = 1;
                    this.state = 502;
                    this.TakeBuffer();
                    goto case 502;
                case 502:
                    // A regex item is scanned as in an object value, so commas and brackets
                    // inside it do not end the item.
                    if (this.regexState != 0)
                        goto case 402;
                    bool[] foundItem = new bool[1];
                    // As in an object value, braces, brackets, commas and parentheses inside
                    // quotes are kept as text.
                    bool inQuotedItem = this.quoteChar != '\0';
                    object obj1 = null;
                    if (!inQuotedItem)
                        obj1 = this.TryParseNested(ch, foundItem);
                    if (foundItem[0])
                    {
                        this.pendingValue = obj1;
                        break;
                    }
                    else
                    {
                        if (MarkupParser.IsQuote(ch))
                        {
                            if (this.quoteChar == '\0')
                                this.quoteChar = ch;
                            else if (this.quoteChar == ch)
                                this.quoteChar = char.MinValue;
                        }
                        else if (ch == '(' && !inQuotedItem)
                        {
                            ++this.parenDepth;
                        }
                        else
                        {
                            if (ch == ')' && !inQuotedItem)
                                --this.parenDepth;
                        }
                        // ',' and ']' end the current item only at parenthesis depth 0 and outside
                        // quotes.
                        if (ch == ',' && this.parenDepth == 0 && !inQuotedItem)
                        {
                            this.state = 501;
                            this.AddArrayItem(this.pendingValue == null ? this.TakeBuffer() : this.pendingValue);
                            this.pendingValue = null;
                            break;
                        }
                        else if (ch == ']' && this.parenDepth == 0 && !inQuotedItem)
                        {
                            this.state = 102;
                            this.AddArrayItem(this.pendingValue == null ? this.TakeBuffer() : this.pendingValue);
                            this.pendingValue = null;
                            break;
                        }
                        else
                        {
                            this.AppendChar(ch);
                            break;
                        }
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// found is a one-element array used as an out flag. The nested parser starts at the opener
        /// and stops one past its closer, and position is set one lower so the caller's loop steps
        /// onto the character after the closer. E.g. with '{' at 10 and its '}' at 20, the nested
        /// parser returns 21, position becomes 20, and scanning resumes at 21. Text buffered before
        /// the opener is discarded.
        /// </summary>
        protected internal object TryParseNested(char ch, bool[] found)
        {
            bool isObject = ch == '{';
            bool isArray = ch == '[';
            object result;
            if (isObject || isArray)
            {
                this.TakeBuffer();
                MarkupParser parser = new MarkupParser(this.options);
                parser.ParseFrom(this.text, this.position);
                this.position = parser.GetPosition() - 1;
                found[0] = true;
                BsonElement element = parser.GetRoot();
                if (isObject)
                    element.TypeCode = 3;
                else
                    element.TypeCode = 4;
                result = element;
            }
            else
            {
                found[0] = false;
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Always throws, so the break after a call is never reached.
        /// </summary>
        private void Fail(string message)
        {
            throw new JsonMarkupException("Invalid JSON markup. " + message);
        }

        /// <summary>
        /// Called only from state 101, once per ParseFrom, before any member is added.
        /// </summary>
        private void StartObject()
        {
            this.root = new BsonElement();
            this.root.TypeCode = 3;
        }

        private void StartArray()
        {
            this.root = new BsonElement();
            this.root.TypeCode = 4;
        }

        /// <summary>
        /// Names items by index as decimal text: the first is "0" and each later one takes the
        /// current child count, so the third item is named "2". Both branches produce the same
        /// names.
        /// </summary>
        private void AddArrayItem(object value)
        {
            if (this.root.GetChildCount() == 0)
            {
                BsonElement element = MarkupParser.CreateElement("0", value, this.options);
                element.Parent = this.root;
                this.root.AddChild(element);
            }
            else
            {
                BsonElement element = MarkupParser.CreateElement(string.Concat((object)this.root.GetChildCount()), value, this.options);
                element.Parent = this.root;
                this.root.AddChild(element);
            }
        }

        /// <summary>
        /// Classifies one member or array item. A BsonElement from a nested parse is only renamed.
        /// Text is trimmed and tried in this order, with BSON type codes in parentheses: quoted
        /// string (2), helper call, null (10), true or false (8), int (16), long (18), double (1),
        /// /regex/ (11), and finally plain string (2). Scalar values are stored as strings; the
        /// numeric parses only test the text.
        /// </summary>
        private static BsonElement CreateElement(string name, object value, int options)
        {
            if (value is BsonElement)
            {
                BsonElement element = (BsonElement)value;
                element.Name = name;
                return element;
            }
            else
            {
                BsonElement element = new BsonElement();
                element.Name = name;
                // Every check uses the text with the blanks around it trimmed.
                string str = ((string)value).Trim();
                value = str;
                if (MarkupParser.ValueHelpers.IsQuoted(str))
                {
                    element.TypeCode = 2;
                    element.Value = MarkupParser.ValueHelpers.Unquote(str);
                    return element;
                }
                else
                {
                    string[] parts = new string[2];
                    // On success, parts holds the helper name and its argument text.
                    if (MarkupParser.ValueHelpers.TryParseCall(str, parts))
                    {
                        string functionName = parts[0];
                        string argument = parts[1];
                        if (functionName.Equals(MarkupParser.ObjectIdTag))
                        {
                            element.TypeCode = 7;
                            element.Value = argument;
                        }
                        else if (functionName.Equals(MarkupParser.IsoDateTag))
                        {
                            element.TypeCode = 9;
                            // Value is the text form of what BsonDateParser returns for the
                            // argument; Timestamp below works the same way.
                            element.Value = string.Concat((object)BsonDateParser.ParseIsoDate(argument));
                        }
                        else if (functionName.Equals(MarkupParser.TimestampTag))
                        {
                            element.TypeCode = 17;
                            element.Value = string.Concat((object)BsonDateParser.ParseTimestamp(argument));
                        }
                        else if (functionName.Equals(MarkupParser.NumberIntTag))
                        {
                            element.TypeCode = 16;
                            element.Value = argument;
                        }
                        else if (functionName.Equals(MarkupParser.NumberLongTag))
                        {
                            element.TypeCode = 18;
                            element.Value = argument;
                        }
                        else if (functionName.Equals(MarkupParser.BinDataTag))
                        {
                            element.TypeCode = 5;
                            // E.g. BinData(0, 'x') splits into 0 and 'x', giving subtype 0 and
                            // value x.
                            string[] strArray = TextHelper.Split(argument, ",");
                            // The first BinData argument must be an integer, or int.Parse throws;
                            // it is the subtype. The second argument, with its quotes removed,
                            // becomes the value.
                            int num = int.Parse(strArray[0]);
                            element.Subtype = (byte)num;
                            string data = strArray[1].Trim();
                            element.Value = MarkupParser.ValueHelpers.Unquote(data);
                        }
                        else
                            throw new JsonMarkupException("The function is not defined.'" + functionName + "'");
                        return element;
                    }
                    else
                    {
                        // null keeps the literal text as its value, and true or false keep their
                        // text. The match is case-sensitive, so True falls through to the
                        // plain-string case.
                        if (value.Equals(MarkupParser.NullLiteral))
                        {
                            element.TypeCode = 10;
                            element.Value = MarkupParser.NullLiteral;
                            return element;
                        }
                        else if (value.Equals(MarkupParser.TrueLiteral) || value.Equals(MarkupParser.FalseLiteral))
                        {
                            element.TypeCode = 8;
                            element.Value = (string)value;
                            return element;
                        }
                        else
                        {
                            // The first parse that accepts the text picks the type: 42 gives 16,
                            // 3000000000 overflows int and gives 18, and 1.5 or 1e3 give 1.
                            // int.Parse and long.Parse use the current culture, while double.Parse
                            // uses the invariant one. Empty text fails all three and ends as a
                            // plain string.
                            bool parsed = false;
                            try
                            {
                                int.Parse((string)value);
                                element.Value = (string)value;
                                element.TypeCode = 16;
                                parsed = true;
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                if (!parsed)
                                {
                                    long.Parse((string)value);
                                    element.Value = (string)value;
                                    element.TypeCode = 18;
                                    parsed = true;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                if (!parsed)
                                {
                                    NumberFormatInfo invariantNumberFormat = CultureInfo.InvariantCulture.NumberFormat;
                                    double.Parse((string)value, invariantNumberFormat);
                                    element.TypeCode = 1;
                                    element.Value = (string)value;
                                    parsed = true;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // Text that begins and ends with '/' becomes a regex without both
                            // slashes, e.g. /ab/ gives ab; /ab/i does not end with a slash and
                            // stays a plain string.
                            if (!parsed)
                            {
                                if (((string)value).Length >= 2 && ((string)value).StartsWith("/") && ((string)value).EndsWith("/"))
                                {
                                    element.TypeCode = 11;
                                    element.Value = ((string)value).Substring(1, ((string)value).Length - 2);
                                }
                                else
                                {
                                    element.TypeCode = 2;
                                    element.Value = (string)value;
                                }
                            }
                            return element;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keys are trimmed. A null or blank key drops the member without error, so {"": 1} adds
        /// nothing, while duplicate keys are all appended in order.
        /// </summary>
        private void AddMember(string key, object value)
        {
            key = key == null ? "" : key.Trim();
            if (key.Length <= 0)
                return;
            BsonElement element = MarkupParser.CreateElement(key, value, this.options);
            element.Parent = this.root;
            this.root.AddChild(element);
        }

        private void AppendChar(char ch)
        {
            this.buffer.Append(ch);
        }

        /// <summary>
        /// Returns the text gathered so far and empties the buffer; several states call it only to
        /// discard leftover text before a new token.
        /// </summary>
        private string TakeBuffer()
        {
            string text = null;
            if (this.buffer != null)
                text = this.buffer.ToString();
            this.buffer.SetLength(0);
            return text;
        }

        private static bool IsColon(char ch)
        {
            return ch == ':';
        }

        /// <summary>
        /// Blanks are space, tab, line feed, carriage return and form feed.
        /// </summary>
        private static bool IsWhitespace(char ch)
        {
            if (ch != ' ' && ch != '\t' && ch != '\n' && ch != '\r')
                return ch == '\f';
            return true;
        }

        private static bool IsSingleQuote(char ch)
        {
            return ch == '\'';
        }

        private static bool IsDoubleQuote(char ch)
        {
            return ch == '"';
        }

        private static bool IsQuote(char ch)
        {
            if (!MarkupParser.IsSingleQuote(ch))
                return MarkupParser.IsDoubleQuote(ch);
            return true;
        }

        internal static class ValueHelpers
        {
            /// <summary>
            /// True for text of two or more characters that starts and ends with the same quote
            /// kind, e.g. 'a' or "", but not 'a" or a lone quote.
            /// </summary>
            public static bool IsQuoted(string text)
            {
                if (text != null && text.Length >= 2)
                {
                    char first = text[0];
                    char last = text[text.Length - 1];
                    return (first == '\'' || first == '"') && first == last;
                }
                else
                    return false;
            }

            /// <summary>
            /// Removes only the outer pair, and only when IsQuoted holds; inner quotes and
            /// backslash sequences are kept as they are.
            /// </summary>
            public static string Unquote(string text)
            {
                if (MarkupParser.ValueHelpers.IsQuoted(text))
                    return TextHelper.Substring(text, 1, text.Length - 1);
                else
                    return text;
            }

            /// <summary>
            /// Treats text as a call when its first '(' is at index 2 or later and comes before its
            /// last ')'. parts[0] gets the trimmed name, and parts[1] the trimmed text between
            /// those parentheses, e.g. ObjectId('abc') gives ObjectId and abc.
            /// </summary>
            public static bool TryParseCall(string text, string[] parts)
            {
                if (text != null)
                {
                    int open = text.IndexOf("(");
                    int close = text.LastIndexOf(")");
                    if (1 < open && open < close)
                    {
                        parts[0] = TextHelper.Substring(text, 0, open).Trim();
                        string str = TextHelper.Substring(text, open + 1, close).Trim();
                        // An empty argument, as in Foo(), is a markup error.
                        if (str.Length == 0)
                            throw new JsonMarkupException("Invalid JSON markup. The function expects an argument.");
                        char first = str[0];
                        char last = str[str.Length - 1];
                        // Since first equals last, this holds for both quote kinds; a mixed pair
                        // such as 'a" is kept as it is.
                        if (first == last && (first == '\'' || last == '"'))
                            str = TextHelper.Substring(str, 1, str.Length - 1);
                        parts[1] = str;
                        return true;
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Message table used to build localized errors. Translate looks a key up only for the current
    /// language, and CreateError hands the shared instance to Localizer.
    /// </summary>
    internal class ErrorCatalog : ErrorCatalogBase
    {
        /// <summary>
        /// Shared instance; the constructor is protected internal, so other code reaches the
        /// catalog through this field.
        /// </summary>
        public static ErrorCatalog Instance = new ErrorCatalog();
        private NameTableMap<string, string> messages = null;

        protected internal ErrorCatalog()
        {
            this.messages = new NameTableMap<string, string>();
            // Each entry stores the same text as its key.
            this.messages.Put("Invalid JSON markup.", "Invalid JSON markup.");
            this.messages.Put("Expects a colon.", "Expects a colon.");
            this.messages.Put("Expects a quote.", "Expects a quote.");
            this.messages.Put("The function is not defined.", "The function is not defined.");
            this.messages.Put("The BSON message is invalid.", "The BSON message is invalid.");
            this.messages.Put("The element name can't be empty.", "The element name can't be empty.");
            this.messages.Put("The element is not supported.", "The element is not supported.");
            this.messages.Put("The element is Deprecated.", "The element is Deprecated.");
            this.messages.Put("'{0}' is invalid value for type '{1}'.", "'{0}' is invalid value for type '{1}'.");
            this.messages.Put("The key can't be empty.", "The key can't be empty.");
            this.messages.Put("The type is not supported. ({0})", "The type is not supported. ({0})");
            this.messages.Put("The types do not match. ", "The types do not match. ");
            this.messages.Put("The element doesn't exist. ", "The element doesn't exist. ");
            this.messages.Put("Cannot read bytes from the stream.", "Cannot read bytes from the stream.");
            this.messages.Put("Cannot write bytes to the stream.", "Cannot write bytes to the stream.");
            this.messages.Put("The index is out of range.", "The index is out of range.");
            this.messages.Put("The object type is not supported.", "The object type is not supported.");
        }

        /// <summary>
        /// Falls back to the key when the language differs from Localizer.CurrentLanguage or when
        /// no non-empty text is stored for the key. language must not be null, since Equals is
        /// called on it.
        /// </summary>
        public string Translate(string language, string key)
        {
            string result = key;
            if (language.Equals(Localizer.CurrentLanguage))
            {
                string translated = this.messages.Get(key);
                if (!DataConvert.IsNullOrEmpty(translated))
                    result = translated;
            }
            return result;
        }

        /// <summary>
        /// The shared Instance serves as the catalog, and key and args pass through to
        /// Localizer.CreateError unchanged.
        /// </summary>
        public static DataException CreateError(string language, string key, params object[] args)
        {
            return Localizer.CreateError(ErrorCatalog.Instance, language, key, args);
        }
    }

}
