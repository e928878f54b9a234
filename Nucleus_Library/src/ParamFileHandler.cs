/*
 * Parses and compares lists of id/value items. ParseParamFile reads ">Zs<id>,<value>" commands
 * from a parameter file, rejects commands that only parse when spaces are allowed, and keeps the
 * last value for each id. ParseDeviceOutput reads values from device text and numbers them 0, 1, 2
 * in order. EnsureListsAreEqual checks that every item of the first list appears with the same
 * value in the second. FilterByIds removes the commands for the given ids from the file text.
 */
namespace Nucleus_Library
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public class ParamFileHandler
    {
        /// <summary>
        /// A value type, so items taken from a list are copies.
        /// </summary>
        public struct Item
        {
            public int id;
            public int value;

            public Item(int id, int value)
            {
                this.id = id;
                this.value = value;
            }

            /// <summary>
            /// For example, Item(12, 300) gives "12:300;".
            /// </summary>
            public override string ToString()
            {
                StringBuilder result = new StringBuilder();
                result.Append(id);
                result.Append(':');
                result.Append(value);
                result.Append(';');
                return result.ToString();
            }
        }

        /// <summary>
        /// Concatenates the text between each "&gt;Zt" and the next "."; for example,
        /// "a&gt;Zt12.b&gt;Zt34." gives "1234". Throws ParseError if a "&gt;Zt" has no period after
        /// it.
        /// </summary>
        private static string GetCommandSequencesFromFile(string fileContents)
        {
            StringBuilder sb = new StringBuilder();

            int index = 0;
            while (true)
            {
                int start = fileContents.IndexOf(">Zt", index);
                if (start < 0)
                {
                    return sb.ToString().Trim();
                }

                int end = fileContents.IndexOf(".", start);

                if (end < 0)
                {
                    // Not able to find the ending of the content
                    throw new NucleusException(NucleusException.ErrorCode.ParseError);
                }

                sb.Append(fileContents.Substring(start + 3, end - start - 3));

                // The next search starts at the period that closed the previous command.
                index = end;
            }
        }

        /// <summary>
        /// Parses the fileContent and fills items into the 'list'.
        /// </summary>
        /// <param name="fileContent">The content of the source file to parse.</param>
        /// <param name="list">The list to be filled in.</param>
        public static void ParseParamFile(string fileContent, List<Item> list)
        {
            // Loading is implemented using .NET regular expressions
            Regex r = new Regex(@">Zs(?<id>\d+),(?<value>\d+)(\r|$)");

            // Strict form: no spaces, and the value must be followed by \r or by the end of input.
            // With \n-only line endings only the last command can match, because $ without
            // Multiline means end of input; the other commands are then reported as invalid below.
            MatchCollection mc = r.Matches(fileContent);

            // The caller's list is cleared first, so it ends up holding only this file's items.
            list.Clear();

            // Filling items into the list.
            foreach (Match m in mc)
            {
                ParamFileHandler.Item it = new ParamFileHandler.Item();

                // int.Parse throws OverflowException for digit runs too long for an int.
                it.id = int.Parse(m.Groups["id"].Value);
                it.value = int.Parse(m.Groups["value"].Value);

                list.Add(it);
            }

            List<string> ListOfErrorLines = new List<string>();

            // Checks if contents of param file is syntactically correct
            //>Zs0001, 1 - correct line in param file contains all kind of spaces
            Regex r1 = new Regex(@">\s*Zs\s*(?<id>\d+\s*)+,\s*(?<value>\d+\s*)+");

            // Loose form that allows whitespace, including line breaks. For a repeated group,
            // Value is its last capture, so ">Zs12 34,5" yields id 34.
            MatchCollection mc1 = r1.Matches(fileContent);

            // Filling items into the list.
            foreach (Match m1 in mc1)
            {
                int id = int.Parse(m1.Groups["id"].Value);
                int value = int.Parse(m1.Groups["value"].Value);
                // A loose match counts as valid if any strict item has the same id and value, so a
                // spaced line that repeats a correct line is not reported.
                List<Item> ls = list.FindAll(i => i.id == id);
                bool contains = false;
                foreach (Item ii in ls)
                {
                    if (ii.value == value)
                    {
                        contains = true;
                        break;
                    }
                }

                if (contains == false)
                {
                    string txt = m1.ToString();
                    // Line breaks are removed so each invalid command appears on one line of the
                    // message.
                    txt = txt.Replace("\r", "");
                    txt = txt.Replace("\n", "");
                    ListOfErrorLines.Add(txt);
                }
            }

            // All invalid lines are reported together in one ParseError, one line per entry with
            // <br/> separators.
            if (ListOfErrorLines.Count > 0)
            {
                // Throw exception
                NucleusException nucException = new NucleusException(NucleusException.ErrorCode.ParseError);
                
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("Following parameter file lines are invalid:<br/>\n");

                foreach (string s in ListOfErrorLines)
                {
                    sb.AppendLine("\"" + s + "\"<br/>");
                }

                nucException.AdditionalReasonText = sb.ToString();

                throw nucException;
            }

            // remove redundancy in the list, where duplicity could occur
            for (int i = 0; i < list.Count; i++)
            {
                // Keeps only the last occurrence of each id. For example, [(1,5),(2,7),(1,9)]: at
                // i=0 the last index of id 1 is 2, so item 0 is removed and i steps back, leaving
                // [(2,7),(1,9)].
                int index = list.FindLastIndex(it => it.id == list[i].id);
                if (index > i)
                {
                    list.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Fills items into the list while parsing the string source.
        /// </summary>
        /// <param name="source">The string to be parsed.</param>
        /// <param name="list">The list of paramfile</param>
        public static void ParseDeviceOutput(string source, List<Item> list)
        {
            // The string is written through a StreamWriter and read back as UTF-8. Items are
            // appended without clearing the list.
            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms))
                {
                    sw.Write(source);
                    sw.Flush();

                    ms.Seek(0, System.IO.SeekOrigin.Begin);

                    // Limited to the written length, because GetBuffer can return extra unused
                    // capacity.
                    MemoryStream MemStr = new MemoryStream(ms.GetBuffer(), 0, (int)ms.Length);

                    using (StreamReader sr = new StreamReader(MemStr, Encoding.UTF8, false, (int)ms.Length))
                    {
                        int id = 0;

                        while (!sr.EndOfStream)
                        {
                            ParamFileHandler.Item it = new ParamFileHandler.Item();
                            // Ids are positional: the first value read is id 0, the next id 1, and
                            // so on.
                            it.id = id++;

                            SkipName(sr);
                            LoadValue(sr, ref it);

                            list.Add(it);

                            SkipCommentsAndSpaces(sr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares two lists.
        /// </summary>
        /// <param name="list1">The first list to compare.</param>
        /// <param name="list2">The second list to compare.</param>
        public static void EnsureListsAreEqual(List<Item> list1, List<Item> list2)
        {
            // Checks only one direction: items present only in list2 are ignored. If list2 holds
            // the same id twice, every copy must match. The first mismatch throws.
            bool inList2;

            // Search in list1
            foreach (var i in list1)
            {
                inList2 = false;

                // Whether search in list2
                foreach (var j in list2)
                {
                    if (i.id == j.id)
                    {
                        inList2 = true;

                        if (i.value != j.value)
                        {
                            throw new NucleusException(NucleusException.ErrorCode.VerificationFailed)
                            {
                                AdditionalReasonText = "Comparing item id " + i.id + ": value " + i.value + " with received value " 
                                    + j.value + "."
                            };
                        }
                    }
                }

                if (inList2 == false)
                {
                    throw new NucleusException(NucleusException.ErrorCode.VerificationFailed)
                    {
                        AdditionalReasonText = "Item id " + i.id + " not used in the device."
                    };
                }
            }
       }

        /// <summary>
        /// Consumes spaces, tabs and line breaks, and treats "*" as the start of a comment that
        /// runs to the next line break. It stops without consuming at end of input, at ".", even
        /// inside a comment, or at any other character outside a comment. For example, "  *
        /// note\r\n42" stops at "4".
        /// </summary>
        private static void SkipCommentsAndSpaces(StreamReader sr)
        {
            bool insideComment = false;

            while (true)
            {
                int c = sr.Peek();

                switch (c)
                {
                    case -1:
                        return;
                    case '\t':
                    case ' ':
                        sr.Read();
                        break;
                    case '*':
                        insideComment = true;
                        sr.Read();
                        break;
                    case '\n':
                    case '\r':
                        sr.Read();
                        if (insideComment)
                        {
                            insideComment = false;
                        }
                        break;
                    case '.':
                        return;
                    default:
                        if (insideComment)
                        {
                            sr.Read();
                        }
                        else
                        {
                            return;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// If the next character is "&gt;", consumes it and everything up to whitespace, "*" or
        /// ".", then returns true. Otherwise it consumes nothing and returns false. For example,
        /// "&gt;ZR12 name" consumes "&gt;ZR12".
        /// </summary>
        private static bool SkipSomeCommand(StreamReader sr)
        {
            SkipCommentsAndSpaces(sr);

            bool commandClosed = false;

            while (true)
            {
                int c = sr.Peek();

                switch (c)
                {
                    case -1:
                    case '\r':
                    case '\n':
                    case '\t':
                    case ' ':
                    case '*':
                    case '.':
                        return commandClosed;
                    case '>':
                        commandClosed = true;
                        sr.Read();
                        break;
                    default:
                        // Skip everything until command ends.
                        if (commandClosed)
                        {
                            sr.Read();
                        }
                        else
                        {
                            return commandClosed;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The name ends after three consecutive spaces have been read, so a name may contain up to
        /// two spaces in a row. For example, "Gain   42\r" leaves "42\r" for LoadValue.
        /// </summary>
        private static void SkipName(StreamReader sr)
        {
            SkipSomeCommand(sr);
            SkipCommentsAndSpaces(sr);

            StringBuilder sb = new StringBuilder();
            int SpaceCount = 0;

            while (!sr.EndOfStream)
            {
                if (sr.Peek() == ' ')
                {
                    SpaceCount++;
                }
                else
                {
                    SpaceCount = 0;
                }

                sb.Append((char)sr.Read());

                if (SpaceCount > 2)
                {
                    break;
                }
            }

            SkipCommentsAndSpaces(sr);
        }

        /// <summary>
        /// Reads the run of digits, which must be followed by \r. An empty digit run, a value too
        /// large for an int, or a missing \r raises ParseError.
        /// </summary>
        private static void LoadValue(StreamReader sr, ref Item it)
        {
            SkipCommentsAndSpaces(sr);

            StringBuilder sb = new StringBuilder();

            // At end of input Peek returns -1, which as a char is not a number, so the loop stops.
            while (char.IsNumber((char)sr.Peek()))
            {
                sb.Append((char)sr.Read());
            }

            try
            {
                it.value = int.Parse(sb.ToString());
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort, such as the one from DownloaderBase.Cancel, is rethrown as it is
                // instead of becoming a ParseError.
                throw;
            }
            catch (Exception)
            {
                throw new NucleusException(NucleusException.ErrorCode.ParseError);
            }

            if (sr.Peek() == '\r')
            {
                sr.Read();
            }
            else
            {
                throw new NucleusException(NucleusException.ErrorCode.ParseError);
            }
        }

        private static string FilterById(string fileContent, int id)
        {
            // Leading zeros are allowed, so id 5 removes ">Zs0005,12\r" but not ">Zs15,12\r". Only
            // the command and its \r are removed; a following \n stays in the text.
            return Regex.Replace(fileContent, ">Zs0*" + id + ",\\d+\\r", "");       
        }

        /// <summary>
        /// Applies FilterById once for each id, in list order, to the progressively filtered text.
        /// </summary>
        public static string FilterByIds(string fileContent, List<int> idList)
        {
            foreach (int i in idList)
            {
                fileContent = ParamFileHandler.FilterById(fileContent, i);
            }

            return fileContent;
        }
    }
}
