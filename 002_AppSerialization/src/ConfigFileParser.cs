/*
 * Turns configuration text into a series of calls on an IConfigSink. Bracketed section names,
 * key=value lines and brace groups become BeginSection, SetKey, SetValue and EndSection calls.
 * Input bytes pass through a ParseBuffer, which hands decoded characters back to ProcessChar.
 * ProcessChar is a state machine that keeps its position in state and its pending characters in
 * text, so a name or value may span buffer chunks. Lines read at StateStart that do not open a
 * section are commands: include and includedir run a child parser on a file or on each file of a
 * folder, with the same sink. A malformed line stops parsing through the exception thrown by Fail,
 * while a missing include target is skipped.
 */
using System;
using System.IO;

namespace App.Serialization
{
    // Reader for configuration files with sections, key=value lines and include commands.
    internal sealed class ConfigFileParser : ParserBase
    {
        // Parser states.
        private const Int32 StateStart = 0;
        private const Int32 StateSectionName = 1;
        private const Int32 StateLine = 2;
        private const Int32 StateKey = 3;
        private const Int32 StateAfterKey = 4;
        private const Int32 StateValue = 5;
        private const Int32 StateComment = 6;
        private const Int32 StateCommand = 7;
        private const Int32 StateInclude = 8;
        private const Int32 StateIncludeDir = 9;
        /// <summary>
        /// Unknown commands end in StateLine, while include and includedir end in StateStart.
        /// </summary>
        private const Int32 StateSkipCommand = 10;

        // No section has been read yet.
        private const Int32 NoSection = -1;

        private Int32 state;

        /// <summary>
        /// Every forwarding method checks this for null, so with no sink the parser still walks the
        /// input, follows includes and throws on malformed lines, but reports nothing.
        /// </summary>
        private IConfigSink sink;

        private ParseBuffer buffer;

        // Content reader
        private TextBuilder text;

        /// <summary>
        /// Counts only bracketed sections: -1 before the first ']', 0 after it, and so on. It
        /// decides whether a new ']' or the end of input must first close the previous section, and
        /// '{' and '}' groups never change it.
        /// </summary>
        private Int32 sectionCount;

        // Directories searched for relative include files.
        private WrappedList<String> includeDirs;


        public ConfigFileParser(IConfigSink configSink)
        {
            sink = configSink;
            this.buffer = new ParseBuffer(1024, this);
            this.state = StateStart;  // Initial state.
            this.sectionCount = NoSection;

            // It collects all fields in section.
            this.text = new TextBuilder(100);
        }

        public void AddIncludeDir(String directory)
        {
            // The list is created on first use and keeps duplicates; IncludeFile searches it in
            // the order directories were added.
            if (null == includeDirs) { includeDirs = new WrappedList<String>(); }
            includeDirs.Add(directory);
        }

        // Parses a configuration file given by its path.
        public void ParseFile(String path)
        {
            // Fail throws, so a missing or unreadable file stops here before any sink call.
            if (!new FileLocator(path).Exists() || !new FileLocator(path).CanRead())
            {
                Fail("Unable to open the file '" + path + "'");
            }
            FileLocator absoluteFile = new FileLocator(path).GetAbsoluteFile();
            String directory = absoluteFile.GetParent();	// Directory of the file.
            if (null != directory && directory.Length > 0)
            {
                // The file's own folder is appended after any directories added earlier, so those
                // earlier ones are searched first for bare include names.
                AddIncludeDir(directory);
            }
            ParseSource(path);
        }

        // Parses a configuration read from a stream.
        public void ParseStream(IStreamSource r)
        {
            Byte[] bytes = new Byte[1024];
            // A read of 0 bytes still goes to Decode; only -1 ends the loop.
            for (Int32 read = -1;
                 ((read = r.Read(bytes)) > -1); )
            {
                // Characters reach ProcessChar only through the buffer; r.Read returning -1 means
                // end of stream.
                this.buffer.Decode(bytes, 0, read);
            }

            // A value or an include on the last line with no line end is still handled here;
            // text left in any other state is dropped.
            if (this.text.Length() > 0)
            {
                switch (state)
                {
                    case StateValue:
                        SetValue(text.ToString());
                        this.text.SetLength(0);
                        this.state = StateLine;
                        break;
                    case StateInclude:
                        IncludeFile(text.ToString());
                        break;
                    case StateIncludeDir:
                        IncludeDirectory(text.ToString());
                        break;
                }
            }

            // While loop has been finished. Finalizing the current group.
            if (this.sectionCount > NoSection)
            {
                // Only the last bracketed section is closed here; each earlier one was closed when
                // the next ']' arrived.
                EndSection();
            }
        }

        public void ParseSource(String source)
        {
            SourceStream r = new SourceStream(source);
            try
            {
                ParseStream(r);
            }
            finally
            {
                // The stream is closed even when Fail throws partway through.
                r.Close();
            }
        }

        // Processes one character of the input.
        public void ProcessChar(Char ch)
        {
            String tagName;


            switch (state)
            {
                // Reached at the start of input and after an include line; anything but '[' begins
                // a command, so "port=1\n" here collects "port=1" in StateCommand, finds no space
                // and throws at '\n'.
                case StateStart:
                    // blank
                    if (ConfigFileParser.IsBlank(ch))
                    {
                        break;
                    }

                    if ('[' == ch)
                    {
                        state = StateSectionName;
                    }
                    else
                    {
                        this.text.Append(ch);
                        state = StateCommand;
                    }
                    break;

                // Every character up to ']', spaces and line ends included, becomes the section
                // name, and "[]" gives an empty name.
                case StateSectionName:
                    // End tag name
                    if (']' == ch)
                    {
                        if (this.sectionCount > NoSection)
                        {
                            // Save data from previous group, if this is not a first one.
                            EndSection();
                        }

                        // The first section moves the count from -1 to 0, which lets the next ']'
                        // and the end of input call EndSection.
                        sectionCount++;  // increase a counter.

                        BeginSection(this.text.ToString());
                        this.text.SetLength(0);

                        this.state = StateLine;
                    }
                    else
                    {
                        this.text.Append(ch);
                    }
                    break;
                case StateLine:
                    // Ignore BLANKs.
                    if (ConfigFileParser.IsBlank(ch))
                    {
                        break;
                    }

                    // Comment line.
                    if ('#' == ch && 0 == this.text.Length())
                    {
                        state = StateComment;
                        break;
                    }

                    // Group tags
                    if ('[' == ch)
                    {
                        // The current section is not closed yet; that happens when this name's ']'
                        // is read.
                        state = StateSectionName;
                        break;
                    }

                    // End of group
                    if ('}' == ch)
                    {
                        // Sent straight to the sink; sectionCount is left unchanged.
                        EndSection();
                        state = StateLine;
                        break;
                    }

                    // Tag name
                    this.text.Append(ch);
                    state = StateKey;
                    break;

                case StateKey:
                    // Finding a tag
                    if (IsLineEnd(ch))
                    {
                        // Fail throws, so the blank test below sees only spaces and tabs; "name\n"
                        // is rejected here.
                        Fail("Invalid format. It expects no EOL in tag name.");
                    }

                    if ('=' == ch)
                    {
                        SetKey(text.ToString());
                        this.text.SetLength(0);
                        this.state = StateValue;
                        break;
                    }

                    if (ConfigFileParser.IsBlank(ch))
                    {
                        // For "key = v" the space sends SetKey("key"), and StateAfterKey then
                        // skips the spaces up to '='.
                        SetKey(text.ToString());
                        this.text.SetLength(0);
                        this.state = StateAfterKey;
                        break;
                    }

                    this.text.Append(ch);
                    break;

                case StateAfterKey:
                    // Skip blanks before '='.
                    if (ConfigFileParser.IsSpace(ch))
                    {
                        break;
                    }

                    if ('=' == ch)
                    {
                        this.state = StateValue;
                        break;
                    }

                    // Any other character, a line end included, throws, so a bare "debug\n" with
                    // no '=' is rejected.
                    Fail("Invalid format. It expects a '='.");
                    break;

                // For "port = 8080\r\n": the spaces after '=' are skipped while text is empty,
                // 8080 is collected, '\r' sends SetValue("8080"), and '\n' is then skipped as
                // blank in StateLine. Spaces inside or after a value are kept.
                case StateValue:
                    // Skip leading blanks.
                    if (ConfigFileParser.IsSpace(ch) && 0 == this.text.Length())
                    {
                        break;
                    }

                    // Start a group.
                    if ('{' == ch)
                    {
                        // Opens an unnamed group after the key just set; sectionCount is not
                        // changed, so only a '}' closes it.
                        BeginSection(null);
                        this.state = StateLine;
                        break;
                    }

                    // End a group.
                    if ('}' == ch)
                    {
                        EndSection();
                        this.state = StateLine;
                        break;
                    }

                    // End of the value.
                    if (IsLineEnd(ch))
                    {
                        // An empty value, as in "key=\n", is sent as an empty string.
                        SetValue(text.ToString());
                        text.SetLength(0);
                        this.state = StateLine;
                    }
                    else
                    {
                        this.text.Append(ch);
                    }
                    break;

                case StateSkipCommand:
                    // It finished a command.
                    if (IsLineEnd(ch)) { this.state = StateLine; }
                    break;

                case StateCommand:
                    // Command name
                    if (ConfigFileParser.IsSpace(ch))
                    {
                        tagName = this.text.ToString();
                        this.text.SetLength(0); // Clear string

                        // includedir has to be checked before include, in case DataConvert.EqualsIgnoreCase
                        // matches by prefix.
                        if (DataConvert.EqualsIgnoreCase(tagName, "includedir"))
                        {
                            this.state = StateIncludeDir;
                        }
                        else if (DataConvert.EqualsIgnoreCase(tagName, "include"))
                        {   //  It's a include option.
                            this.state = StateInclude;
                        }
                        else
                        {
                            // Ignore others...
                            this.state = StateSkipCommand;
                        }

                        break;
                    }

                    if (IsLineEnd(ch))
                    {
                        // A command word with nothing after it on its line throws, whichever
                        // command it is.
                        Fail("Invalid 'include' command. It expects a filename.");
                    }

                    this.text.Append(ch);
                    break;

                case StateInclude:
                    // detecting a file name.
                    if (IsLineEnd(ch))
                    {
                        // Every character after the one separating space, up to the line end, is
                        // taken, so extra spaces become part of the name.
                        tagName = this.text.ToString();
                        this.text.SetLength(0);	// Clear string

                        IncludeFile(tagName);
                        this.state = StateStart;  // Also when the file or folder is missing.
                    }
                    else
                    {
                        this.text.Append(ch);
                    }
                    break;

                case StateIncludeDir:
                    // detecting a directory name.
                    if (IsLineEnd(ch))
                    {
                        tagName = this.text.ToString();
                        this.text.SetLength(0);	// Clear string

                        IncludeDirectory(tagName);
                        this.state = StateStart;
                    }
                    else
                    {
                        this.text.Append(ch);
                    }
                    break;

                case StateComment:
                    // It finished a comment.
                    if (IsLineEnd(ch)) { this.state = StateLine; }
                    break;
            }//end-of-switch
        }//end-of-ProcessChar

        // Processes the characters from index i up to index n.
        public void ProcessChars(Char[] s, Int32 i, Int32 n)
        {
            if (null != s)
            {
                // n is an end index, not a count: i = 2 and n = 5 process s[2], s[3] and s[4]. A
                // null array is ignored.
                for (Int32 chrCurrent = i; chrCurrent < n; chrCurrent++)
                {
                    ProcessChar(s[chrCurrent]);
                }
            }
        }


        // ======================================================================
        // Private methods
        // ======================================================================
        private void BeginSection(String n)
        {
            if (null != sink)
            {
                sink.BeginSection(n);
            }
        }
        private void EndSection()
        {
            if (null != sink)
            {
                sink.EndSection();
            }
        }
        private void SetKey(String n)
        {
            if (null != sink)
            {
                sink.SetKey(n);
            }
        }
        private void SetValue(String n)
        {
            if (null != sink)
            {
                sink.SetValue(n);
            }
        }

        private void IncludeFile(String path)
        {
            FileLocator file = new FileLocator(path);
            String fileName = file.GetName();
            String parentDir = file.GetParent();
            // A path with any directory part is used as given; only a bare name is looked up in
            // includeDirs, and the first directory in list order where it exists wins.
            if (DataConvert.IsNullOrEmpty(parentDir))
            { // No directory given: look in the include directories.
                if (null != includeDirs)
                {
                    for (Int32 i = 0; i < includeDirs.GetItemCount(); i++)
                    {
                        FileLocator candidate = new FileLocator(DataConvert.CombinePath(includeDirs.GetItemAt(i), fileName));
                        if (candidate.Exists())
                        {
                            file = candidate;
                            break;
                        }
                    }
                }
            }
            // When neither the given path nor any include directory holds the file, the include is
            // skipped with no error.
            if (file.Exists())
            {
                try
                {
                    // The child starts in StateStart with no bracketed section open, so it closes
                    // its own last section on the shared sink before returning.
                    CreateChild().ParseSource(file.GetPath());
                }
                finally
                {
                    // Resetting in finally puts this parser back at StateStart even when the child
                    // throws.
                    state = StateStart;
                }
            }
        }
        private void IncludeDirectory(String folder)
        {
            FileLocator directory = new FileLocator(folder);
            String[] files;
            // Each entry in the folder is included in the order directory.ListFiles() returns them, and a
            // missing folder is skipped.
            if (directory.Exists() && directory.IsDirectory())
            {
                files = directory.ListFiles();
                if (null != files)
                {
                    for (Int32 i = 0; i < files.Length; i++)
                    {
                        IncludeFile(files[i]);
                    }
                }
            }
        }

        private ConfigFileParser CreateChild()
        {
            // The child is given this parser's sink and includeDirs, but its own buffer, state,
            // text and section count.
            ConfigFileParser child = new ConfigFileParser(sink);
            child.includeDirs = this.includeDirs;
            return child;
        }

        private static void Fail(String message)
        {
            // Throwing is what stops parsing; when the parse came through ParseSource, its finally
            // closes the stream before the exception leaves.
            throw new System.Exception(message);
        }

        private static Boolean IsBlank(Char ch)
        {
            // IsSpace leaves out line ends, so states that test IsSpace handle '\r' and '\n' as a
            // separate case.
            return (ConfigFileParser.IsSpace(ch) || ConfigFileParser.IsLineEnd(ch));
        }

        private static Boolean IsSpace(Char ch)
        {
            return ' ' == ch || '\t' == ch;
        }

        private static Boolean IsLineEnd(Char ch)
        {
            return '\r' == ch || '\n' == ch;
        }

    }//end-of-<ConfigFileParser>
}//end-of-FILE
