using System;
using System.Collections.Generic;
using System.Linq;

namespace BubbleShell
{
    /// <summary>How a printed line is coloured. Dim is another name for Hint.</summary>
    internal enum LineKind { Normal, Echo, Hint, Warn, Error, Dim = Hint }

    /// <summary>Runs a command. A non-null result keeps the command going over several frames.</summary>
    internal delegate System.Collections.IEnumerator CommandRun(Shell shell, Args args);

    /// <summary>The candidates for the word at index (0 is the first argument), given the words before it.</summary>
    internal delegate IEnumerable<string> CommandComplete(Shell shell, Args args, int index);

    internal sealed class Command
    {
        public string Name;
        public string Group;
        public string Usage = "";
        public string Help = "";
        /// <summary>
        /// Empty rather than null, so aliases can be looped over without a null check.
        /// </summary>
        public string[] Aliases = new string[0];
        public CommandRun Run;
        public CommandComplete Complete;
    }

    internal sealed class Args
    {
        private readonly List<string> _words;

        public Args(string name, List<string> words)
        {
            Name = name;
            _words = words;
        }

        public string Name { get; }
        public int Count => _words.Count;
        /// <summary>
        /// An index out of range, including a negative one, gives null instead of throwing.
        /// </summary>
        public string this[int i] => i >= 0 && i < _words.Count ? _words[i] : null;

        public string Rest(int from = 0) =>
            from < _words.Count ? string.Join(" ", _words.Skip(from)) : "";

        /// <summary>
        /// A lone last word comes back as it is. Several words are each passed through Shell.Quote
        /// before joining, unlike Rest, which joins them raw.
        /// </summary>
        public string Line(int from) =>
            from < _words.Count
                ? from == _words.Count - 1 ? _words[from] : string.Join(" ", _words.Skip(from).Select(Shell.Quote))
                : "";

        public bool Is(int i, params string[] options)
        {
            string word = this[i];
            // The comparison ignores case, and a missing word never matches.
            return word != null && options.Any(o => string.Equals(o, word, StringComparison.OrdinalIgnoreCase));
        }
    }
}
