/*
 * Splits datamodel text into lines of whitespace-separated tokens, all in the constructor, one
 * character at a time. Square brackets group text, including spaces and newlines, into a single
 * token. "#" and a token starting with "//" begin a comment that runs to the end of the line. A
 * bracket whose token so far ends in a backslash is kept as an ordinary character, and the
 * backslash stays in the text. The bracket depth, comment flag, current token and current line are
 * shared by the character handlers, and lines are added to TokenLines only when their first
 * character arrives, so blank lines add no entry.
 */
using Oblatec.Core.Infrastructure;
using System;
using System.Collections.Generic;

namespace Oblatec.Core.DataAccess.Model
{
    public class DatamodelTokenizer
    {
        private int bracketDepth;

        private bool isInComment;

        private DatamodelTokenizer.Token currentToken;

        private List<DatamodelTokenizer.Token> currentLine;

        public List<List<DatamodelTokenizer.Token>> TokenLines
        {
            get;
            set;
        }

        public DatamodelTokenizer(string text)
        {
            this.TokenLines = new List<List<DatamodelTokenizer.Token>>();
            IEnumerator<char> enumerator = text.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    char current = enumerator.Current;
                    if (this.isInComment && this.bracketDepth == 0 && current != '\n' && current != '\r')
                    {
                        // Comment text is dropped up to the end of the line, brackets included.
                        continue;
                    }
                    if (current == ']')
                    {
                        // An escaped bracket does not change the depth.
                        if (this.currentToken == null || !this.currentToken.Text.EndsWith("\\"))
                        {
                            // The outermost brackets are dropped and nested ones are kept, e.g.
                            // "[a [b] c]" yields "a [b] c". A closing bracket without an opening
                            // one is refused, as a missing closing bracket is.
                            this.bracketDepth--;
                            if (this.bracketDepth < 0)
                            {
                                throw new UserMessageException(ErrorCode.INPUT_MISSING, "Missing opening bracket: [", "");
                            }
                            if (this.bracketDepth == 0)
                            {
                                continue;
                            }
                            this.AddChar(current);
                        }
                        else
                        {
                            this.AddChar(current);
                        }
                    }
                    else if (current != '[')
                    {
                        // Inside brackets every character is kept, including whitespace, "#" and
                        // line breaks, so a bracketed token can span several source lines.
                        if (this.bracketDepth > 0)
                        {
                            this.AddChar(current);
                        }
                        else if (current == '#')
                        {
                            this.isInComment = true;
                        }
                        else if (current == '\n' || current == '\r')
                        {
                            this.FinishLine();
                        }
                        else if (char.IsWhiteSpace(current))
                        {
                            this.FinishToken();
                        }
                        else
                        {
                            this.AddChar(current);
                        }
                    }
                    else if (this.currentToken == null || !this.currentToken.Text.EndsWith("\\"))
                    {
                        if (this.bracketDepth > 0)
                        {
                            this.AddChar(current);
                        }
                        this.bracketDepth++;
                    }
                    else
                    {
                        this.AddChar(current);
                    }
                }
            }
            finally
            {
                if(enumerator != null)
                    enumerator.Dispose();
            }
            // An unmatched opening bracket is only detected after the whole text has been read.
            if (this.bracketDepth > 0)
            {
                throw new UserMessageException(ErrorCode.INPUT_MISSING, "Missing closing bracket: ]", "");
            }
        }

        private void AddChar(char c)
        {
            // Lines and tokens are created when their first character arrives.
            if (this.currentLine == null)
            {
                this.currentLine = new List<DatamodelTokenizer.Token>();
                this.TokenLines.Add(this.currentLine);
            }
            if (this.currentToken == null)
            {
                this.currentToken = new DatamodelTokenizer.Token();
                this.currentLine.Add(this.currentToken);
            }
            this.currentToken.Text += c.ToString();
            // The "//" token is removed from the line, and the rest of the line is dropped as
            // comment text.
            if (this.currentToken.Text.StartsWith("//"))
            {
                this.isInComment = true;
                this.currentLine.Remove(this.currentToken);
            }
        }

        private void FinishLine()
        {
            this.currentToken = null;
            // A line left empty after a "//" token was removed stays current, so the next line's
            // tokens go into that same list.
            if (this.currentLine != null && this.currentLine.Count > 0)
            {
                this.currentLine = null;
            }
            // The comment ends at each line break.
            this.isInComment = false;
        }

        private void FinishToken()
        {
            this.currentToken = null;
        }

        public class Token
        {
            /// <summary>
            /// A token never has null text, so the EndsWith and StartsWith checks need no null
            /// test.
            /// </summary>
            public string Text { get; set; } = "";

            public override string ToString()
            {
                return this.Text;
            }
        }
    }
}
