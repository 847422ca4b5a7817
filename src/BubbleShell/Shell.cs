using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BubbleShell
{
    /// <summary>
    /// Runs typed lines against the command registry, and can pause between statements so that a
    /// command can keep working over time.
    ///
    /// It knows nothing about Unity, so it can be tested on its own. The time it measures waits
    /// against comes from the clock it is given.
    /// </summary>
    internal sealed class Shell
    {
        public const int MaxLines = 1000;      // how much of the scroll-back is kept
        public const int MaxHistory = 500;

        /// <summary>The sign at the start of an echoed line.</summary>
        public const string Prompt = "o> ";

        /// <summary>How far an alias can reach before the loop stops it. An alias that runs itself
        /// could otherwise carry on forever and freeze the console.</summary>
        private const int MaxDepth = 16;

        // Colours that sit with the game.
        public const string TextColor = "#8FE3D9";
        public const string DimColor = "#5FA39E";
        public const string BrightColor = "#E0FFFA";
        public const string WarnColor = "#FFCDA8";
        public const string ErrorColor = "#FF9DB8";

        /// <summary>
        /// One table serves both names and command aliases, ignoring case. Only a command's main
        /// name is checked for clashes, so an alias that matches an earlier entry replaces it.
        /// </summary>
        private readonly Dictionary<string, Command> _byName = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Command> _commands = new List<Command>();
        private readonly List<Job> _jobs = new List<Job>();
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// The number of the line at _lines[0]. It only grows, so a number handed out once keeps
        /// pointing at the same line or at nothing.
        /// </summary>
        private long _firstNumber;
        /// <summary>
        /// A counter rather than a flag, so nested quiet runs each undo only their own share.
        /// </summary>
        private int _quiet;

        // Sorted and case-insensitive, so the config file comes out in a stable order.
        public readonly SortedDictionary<string, string> Aliases = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly SortedDictionary<string, string> Binds = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> History = new List<string>();

        /// <summary>Called when an alias or a bind changes, so the file can be rewritten.</summary>
        public Action ConfigChanged;

        /// <summary>Called with the exception when a command throws, after its message has been
        /// printed, so the fault stays isolated while still being visible.</summary>
        public Action<Exception> LogError;

        // The time in seconds that waiting commands are measured against.
        public Func<double> Clock = () => 0;

        /// <summary>The folder exec looks for files in.</summary>
        public string Folder = ".";

        /// <summary>Goes up whenever the visible text changes.</summary>
        public int Version { get; private set; }

        public IReadOnlyList<string> Lines => _lines;
        public IReadOnlyList<Command> Commands => _commands;
        public int Columns = 80;

        /// <summary>Turns the name that was pressed into the name it is bound under: here it is
        /// just the word, trimmed and in lower case.</summary>
        public Func<string, string> KeyName = key =>
            string.IsNullOrWhiteSpace(key) ? null : key.Trim().ToLowerInvariant();
        public int RunningJobs => _jobs.Count;

        public void Register(Command command)
        {
            if (_byName.ContainsKey(command.Name))
                throw new ArgumentException("There's already a command called " + command.Name + ".");
            _commands.Add(command);
            _byName[command.Name] = command;
            foreach (var alias in command.Aliases)
                _byName[alias] = command;
        }

        /// <summary>
        /// Dictionary lookups throw on a null key, so null is answered here as "no command".
        /// </summary>
        public Command Find(string name) => name != null && _byName.TryGetValue(name, out var c) ? c : null;

        /// <summary>
        /// Prints a line, wrapping it in the game's colour tags.
        /// </summary>
        public void Print(string text, LineKind kind = LineKind.Normal)
        {
            // Quiet output still lets warnings and errors through.
            if (_quiet > 0 && kind != LineKind.Warn && kind != LineKind.Error) return;
            // Each line goes in as its own entry with its own colour tags, so trimming or
            // rewriting one never leaves a tag open across lines.
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
                Add(Colored(ColorOf(kind), Escape(line)));
        }

        /// <summary>Prints a line that already has its own colours in it, keeping them whole.</summary>
        public void PrintRich(string rich)
        {
            // Unlike Print, this drops everything while quiet, warnings included.
            if (_quiet > 0) return;
            foreach (var line in (rich ?? "").Replace("\r", "").Split('\n')) Add(line);
        }

        public void Hint(string text) => Print(text, LineKind.Hint);
        public void Warn(string text) => Print(text, LineKind.Warn);
        public void Error(string text) => Print(text, LineKind.Error);

        /// <summary>The number the next line added goes under: a mark to come back to by number,
        /// read from <see cref="NextLineNumber"/> before the line is printed.</summary>
        public long NextLineNumber => _firstNumber + _lines.Count;

        /// <summary>
        /// Rewrites a line that's still in the scroll-back.
        ///
        /// Lines that have already scrolled off, or that don't exist yet, are left alone.
        /// </summary>
        public void SetLine(long number, string rich)
        {
            var index = number - _firstNumber;
            // A number from before a Clear or a trim falls below zero here, which keeps the cast
            // below in range.
            if (index < 0 || index >= _lines.Count) return;
            _lines[(int)index] = rich;
            Version++;
        }

        public void Clear()
        {
            // Moving the first number on, instead of restarting at zero, keeps older marks from
            // landing on new lines.
            _firstNumber += _lines.Count;
            _lines.Clear();
            Version++;
        }

        // Adds a line that already carries its colour tags, dropping the oldest past MaxLines.
        private void Add(string rich)
        {
            _lines.Add(rich);
            if (_lines.Count > MaxLines)
            {
                // Usually 1. With 1001 lines, the oldest goes and _firstNumber goes up by 1.
                var cut = _lines.Count - MaxLines;
                _lines.RemoveRange(0, cut);
                _firstNumber += cut;
            }

            Version++;
        }

        public static string ColorOf(LineKind kind)
        {
            switch (kind)
            {
                case LineKind.Echo: return BrightColor;
                case LineKind.Hint: return DimColor;
                case LineKind.Warn: return WarnColor;
                case LineKind.Error: return ErrorColor;
                default: return TextColor;
            }
        }

        public static string Colored(string color, string rich) => "<color=" + color + ">" + rich + "</color>";

        /// <summary>
        /// Writes a file in full, or not at all.
        ///
        /// A plain write cuts straight through what's there, and a crash in the middle leaves half a
        /// file behind. So the text goes into a file beside it first, and that file is then put in
        /// the place of this one.
        /// </summary>
        public static void WriteAtomically(string path, string text)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // The temp file sits in the same folder so the swap stays on one volume. A leftover
            // from an earlier crash is simply overwritten.
            var temp = path + ".tmp";
            File.WriteAllText(temp, text);
            // File.Replace needs an existing target, and File.Move fails on one, hence the two
            // paths.
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }

        /// <summary>Makes text show as it is rather than as rich-text tags: text holding a
        /// <c>&lt;</c> goes inside <c>&lt;noparse&gt;</c>, and any <c>&lt;/noparse</c> in it is
        /// broken up so it can't close the tag early.</summary>
        public static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Without a '<' no tag can form, so the text goes out bare.
            if (text.IndexOf('<') < 0) return text;
            return "<noparse>" + Regex.Replace(text, "</noparse", "</nopars\u200Be", RegexOptions.IgnoreCase) + "</noparse>";
        }

        /// <summary>
        /// Runs whatever was typed on the prompt line: echoes it, keeps it in the history, then runs it.
        /// </summary>
        public void Submit(string line)
        {
            line = line ?? "";
            // Added directly rather than printed, so the echo shows even while quiet.
            Add(Colored(DimColor, Prompt) + Colored(BrightColor, Escape(line)));
            // Recorded before running, so a line whose command throws is still in the history.
            AddHistory(line);
            Run(line);
        }

        /// <summary>Runs a command line - several commands can share one with ';'.</summary>
        public void Run(string line) => RunLine(line, 0);

        private void RunLine(string line, int depth)
        {
            // The depth travels with every statement, so nesting counts across ';' as well.
            foreach (var statement in SplitStatements(line))
                RunStatement(statement, depth);
        }

        private void RunStatement(string statement, int depth)
        {
            var words = Tokenize(statement);
            if (words.Count == 0) return;

            var name = words[0];

            // Aliases are looked up before commands, so an alias with a command's name hides that
            // command.
            if (Aliases.TryGetValue(name, out var body))
            {
                // Depth counts nested alias expansions. An alias that names itself stops after 16
                // levels.
                if (depth >= MaxDepth)
                {
                    Error("Alias " + name + " runs itself over and over, so it was stopped.");
                    return;
                }

                // The arguments go on the end of the body, as words of their own, so that a word
                // with spaces in it still comes through as one argument and not two.
                var rest = string.Join(" ", words.Skip(1).Select(Quote));
                // If the body holds ';', the arguments reach only its last statement. For example,
                // "a; b" with x runs a, then b x.
                RunLine(rest.Length > 0 ? body + " " + rest : body, depth + 1);
                return;
            }

            if (!(Find(name) is Command command))
            {
                var near = Closest(name);
                Warn(near != null ? "No command called " + name + ". Did you mean " + near + "?" : "No command called " + name + ". Type help to see them all.");
                return;
            }

            try
            {
                var steps = command.Run(this, new Args(command.Name, words.Skip(1).ToList()));
                // The job starts waiting at the current time, so its first step comes on the next
                // Step.
                if (steps != null) _jobs.Add(new Job { Steps = steps, Name = command.Name, WakeAt = Clock() });
            }
            catch (Exception e)
            {
                // Caught here so one failing command doesn't stop the statements after it on the
                // same line.
                Error(command.Name + " went wrong: " + e.Message);
                if (LogError != null) LogError(e);
            }
        }

        /// <summary>
        /// Carries on any command whose wait is over.
        ///
        /// A command gives the time it wants to wait for as the number it yields: <c>yield return 2;</c>
        /// wakes two seconds later, and anything else next time round.
        /// </summary>
        public void Step()
        {
            if (_jobs.Count == 0) return;

            // Read once, so every job in this pass is measured against the same moment.
            var now = Clock();

            // Steps can run commands that add jobs or call StopJobs. The loop works on a copy, and
            // the Contains check skips jobs stopped during this pass. New jobs wait for the next
            // Step.
            foreach (var job in _jobs.ToList())
            {
                if (now < job.WakeAt || !_jobs.Contains(job)) continue;

                try
                {
                    if (!job.Steps.MoveNext())
                    {
                        _jobs.Remove(job);
                        continue;
                    }

                    // With now at 10, yielding 2 sets WakeAt to 12. Null, or anything not
                    // IConvertible, wakes next time round. A string that isn't a number throws and
                    // ends the job below.
                    job.WakeAt = job.Steps.Current is IConvertible t ? now + Convert.ToDouble(t) : now;
                }
                catch (Exception e)
                {
                    // Removed first, so a job that throws is never stepped again.
                    _jobs.Remove(job);
                    Error(job.Name + " went wrong: " + e.Message);
                    if (LogError != null) LogError(e);
                }
            }
        }

        /// <summary>Stops whatever is still going, and says how many there were.</summary>
        public int StopJobs()
        {
            var n = _jobs.Count;
            // Jobs are dropped without being disposed, so finally blocks inside a waiting command
            // don't run.
            _jobs.Clear();
            return n;
        }

        /// <summary>
        /// Runs each line of text, ignoring lines that start with // or #.
        /// </summary>
        public void RunText(string text, bool quietly = false)
        {
            // The finally below undoes this even when a line throws.
            _quiet += quietly ? 1 : 0;
            try
            {
                // Lines go through Run, not Submit, so they are neither echoed nor added to the
                // history.
                foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
                {
                    var line = raw.Trim();
                    // Only whole lines are comments. A # later in a line is part of the command.
                    if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    Run(line);
                }
            }
            finally { _quiet -= quietly ? 1 : 0; }
        }

        /// <summary>
        /// Finds a file to exec. Only names are wanted here, never a path, which keeps a file reader
        /// underneath this from being put to use as one.
        /// </summary>
        public string FindFile(string name)
        {
            // Path separators the platform refuses in file names are rejected. Any "..", even
            // inside a name like a..b, is rejected too.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..")) return null;

            // The name as typed wins, then .cfg, then .txt. For example, autoexec tries autoexec,
            // autoexec.cfg, autoexec.txt.
            foreach (var candidate in new[] { name, name + ".cfg", name + ".txt" })
            {
                var path = Path.Combine(Folder, candidate);
                if (File.Exists(path)) return path;
            }

            return null;
        }

        public void AddHistory(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            // Only a repeat of the line just before is skipped. Earlier repeats are kept.
            if (History.Count > 0 && History[History.Count - 1] == line) return;
            History.Add(line);
            // The oldest lines go first. At 501 entries, one is dropped.
            if (History.Count > MaxHistory) History.RemoveRange(0, History.Count - MaxHistory);
        }

        public void LoadHistory(string path)
        {
            History.Clear();
            // Read through AddHistory so blank lines, repeats and the cap apply as they do when
            // typing. A missing file leaves the history empty.
            if (File.Exists(path)) foreach (var line in File.ReadAllLines(path)) AddHistory(line);
        }

        public void SaveHistory(string path)
        {
            WriteAtomically(path, string.Join("\n", History) + "\n");
        }

        public void SetAlias(string name, string line)
        {
            // Fires even when the value is unchanged.
            Aliases[name] = line;
            ConfigChanged?.Invoke();
        }

        /// <summary>Removes an alias. False if there wasn't one, so nothing is rewritten.</summary>
        public bool RemoveAlias(string name)
        {
            var removed = Aliases.Remove(name);
            if (removed) ConfigChanged?.Invoke();
            return removed;
        }

        public void SetBind(string key, string line)
        {
            Binds[key] = line;
            ConfigChanged?.Invoke();
        }

        public bool RemoveBind(string key)
        {
            var removed = Binds.Remove(key);
            if (removed) ConfigChanged?.Invoke();
            return removed;
        }

        /// <summary>
        /// The file that keeps aliases and binds between sessions, written in the same command syntax
        /// the console runs: so opening it shows you what it does.
        /// </summary>
        public string ConfigText()
        {
            var sb = new StringBuilder();
            sb.Append("// Bubble Shell writes this file whenever you change an alias or a bind, and runs it at start.\n");
            sb.Append("// Put your own start-up commands in autoexec.cfg instead.\n");
            // Quote makes each value read back as the same word when the file is run as commands.
            // Aliases come before binds, each sorted.
            foreach (var pair in Aliases) sb.Append("alias ").Append(Quote(pair.Key)).Append(' ').Append(Quote(pair.Value)).Append('\n');
            foreach (var pair in Binds) sb.Append("bind ").Append(Quote(pair.Key)).Append(' ').Append(Quote(pair.Value)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Tab completion.
        ///
        /// Returns the line with completion applied. With one match the word is finished; with more,
        /// the part they share is filled in and the matches are given back as options.
        /// </summary>
        public string Complete(string input, out List<string> options)
        {
            options = new List<string>();
            input = input ?? "";

            // Only the statement after the last unquoted ';' is completed. Everything before it is
            // kept as typed.
            var start = LastStatementStart(input);
            var statement = input.Substring(start);
            var words = Tokenize(statement);

            // A word is only half-typed once the line doesn't end in a space.
            var newWord = statement.Length == 0 || char.IsWhiteSpace(statement[statement.Length - 1]) || words.Count == 0;
            var partial = newWord ? "" : words[words.Count - 1];
            // The position of the word being completed, with 0 as the command name. "bind f" and
            // "bind " both give 1, with partial "f" and "" respectively.
            var argIndex = newWord ? words.Count : words.Count - 1;

            IEnumerable<string> candidates;

            if (argIndex == 0)
            {
                // Only main command names and user aliases are offered, not a command's own
                // aliases.
                candidates = _commands.Select(c => c.Name).Concat(Aliases.Keys);
            }
            else
            {
                var command = Find(words[0]);
                if (command == null || command.Complete == null) return input;
                // The command gets the arguments before the word being completed, plus that word's
                // zero-based index. "bind f1 sa" passes [f1] and 1. A null result counts as no
                // candidates.
                candidates = command.Complete(this, new Args(command.Name, words.Skip(1).Take(argIndex - 1).ToList()), argIndex - 1) ?? Enumerable.Empty<string>();
            }

            var matches = candidates
                .Where(c => !string.IsNullOrEmpty(c) && c.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (matches.Count == 0) return input;

            // Cuts off the partial word exactly as typed, opening quote included, so the match
            // replaces it.
            var head = input.Substring(0, input.Length - PartialLength(statement, newWord));

            if (matches.Count == 1)
                return head + Quote(matches[0]) + " ";

            options = matches;

            var common = CommonPrefix(matches);
            // The shared part is written as Quote writes a word but left open, without the closing
            // quote, so a part with a space, or one typed after a quote, stays one word as typing
            // goes on.
            var open = Quote(common);
            if (open[0] == '"') open = open.Substring(0, open.Length - 1);
            else if (head.Length < input.Length && input[head.Length] == '"') open = "\"" + open;
            // The shared part is added only if it goes past what was typed, and it keeps the first
            // sorted match's casing.
            return common.Length > partial.Length ? head + open : input;
        }

        /// <summary>
        /// How many characters the word being typed takes up in the statement, so that the bit
        /// already in place isn't written in again.
        ///
        /// This walks the statement much the way <see cref="Tokenize"/> does - the backslash works
        /// here too - so that both agree on where a word starts.
        /// </summary>
        private static int PartialLength(string statement, bool newWord)
        {
            if (newWord) return 0;

            // Where the word being typed begins. A quote only opens a word at the start of one, so
            // that the apostrophe in "don't" doesn't swallow the space before it.
            var inQuotes = false;
            var wordStart = 0;

            for (var i = 0; i < statement.Length; i++)
            {
                var c = statement[i];

                // Inside quotes, a backslash hides the next character, so \" doesn't close the
                // word.
                if (c == '\\' && inQuotes && i + 1 < statement.Length) { i++; continue; }

                if (c == '"')
                {
                    // A quote in the middle of a word, as in a"b, leaves the start where it was.
                    if (!inQuotes && (i == 0 || char.IsWhiteSpace(statement[i - 1]))) wordStart = i;
                    inQuotes = !inQuotes;
                    continue;
                }

                if (!inQuotes && char.IsWhiteSpace(c)) wordStart = i + 1;
            }

            // For say "hello wo, the word starts at the quote, so this gives 9.
            return statement.Length - wordStart;
        }

        private static string CommonPrefix(List<string> words)
        {
            var prefix = words[0];
            var length = prefix.Length;

            foreach (var word in words.Skip(1))
            {
                var i = 0;
                while (i < length && i < word.Length && char.ToLowerInvariant(word[i]) == char.ToLowerInvariant(prefix[i])) i++;
                // The length only shrinks. Letters compare without case, so "Save" and "sAy" give
                // "Sa".
                length = i;
            }

            return prefix.Substring(0, length);
        }

        // ---------- parsing ----------

        /// <summary>Where the statement that's being typed right now starts.</summary>
        private static int LastStatementStart(string input)
        {
            var inQuotes = false;
            var start = 0;

            for (var i = 0; i < input.Length; i++)
            {
                var c = input[i];

                // Inside quotes, a backslash skips the next character so \" can't end the quotes.
                if (c == '\\' && inQuotes && i + 1 < input.Length) { i++; continue; }
                if (c == '"') { inQuotes = !inQuotes; continue; }
                // For a; b"c;d, the start is after the first ';', since the second is inside
                // quotes.
                if (c == ';' && !inQuotes) start = i + 1;
            }

            return start;
        }

        /// <summary>
        /// Cuts a line up at ';', keeping any ';' inside quotes.
        ///
        /// The quotes are left in the piece, since the word-splitter below reads them.
        /// </summary>
        public static List<string> SplitStatements(string line)
        {
            var statements = new List<string>();
            if (string.IsNullOrEmpty(line)) return statements;

            var current = new StringBuilder();
            var inQuotes = false;

            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];

                // A backslash takes the next character as it is, so a quoted value can hold a ';'
                // or carry its own '"' and '\'.
                if (c == '\\' && inQuotes && i + 1 < line.Length) { current.Append(c).Append(line[++i]); continue; }

                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    current.Append(c);
                    continue;
                }

                // echo "a;b"; help splits into echo "a;b" and " help". Tokenize drops the leading
                // space.
                if (c == ';' && !inQuotes) { statements.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }

            // The last piece goes in even if a quote was never closed.
            statements.Add(current.ToString());
            // Blank pieces are dropped, so ";;" adds no empty statements.
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        public static List<string> Tokenize(string statement)
        {
            var words = new List<string>();
            if (string.IsNullOrEmpty(statement)) return words;

            var current = new StringBuilder();
            var inQuotes = false;
            var hasWord = false;

            for (var i = 0; i < statement.Length; i++)
            {
                var c = statement[i];

                if (inQuotes)
                {
                    // A backslash can give a quote to a value, or keep one or itself in it, so that
                    // a command an alias has carried round can still be made.
                    if (c == '\\' && i + 1 < statement.Length && (statement[i + 1] == '"' || statement[i + 1] == '\\'))
                    {
                        current.Append(statement[++i]);
                        continue;
                    }

                    if (c == '"') inQuotes = false;
                    else current.Append(c);
                    continue;
                }

                // A quote opens anywhere, so a"b c" is the single word "ab c". Setting hasWord
                // here lets "" stand as an empty word.
                if (c == '"') { inQuotes = true; hasWord = true; continue; }

                if (char.IsWhiteSpace(c))
                {
                    if (hasWord) { words.Add(current.ToString()); current.Clear(); hasWord = false; }
                    continue;
                }

                current.Append(c);
                hasWord = true;
            }

            // An unclosed quote takes the rest of the statement as one word.
            if (hasWord) words.Add(current.ToString());
            return words;
        }

        /// <summary>
        /// Writes a word so that reading it back in gets the same word: plain words go out as they
        /// are, the rest go in quotes with any quote or backslash kept by a backslash.
        /// </summary>
        public static string Quote(string word)
        {
            if (word == null) return "\"\"";
            // The empty string falls through to "" so it still reads back as a word.
            if (word.Length > 0 && word.All(c => !char.IsWhiteSpace(c) && c != '"' && c != ';' && c != '\\')) return word;
            // Backslashes are doubled first, so the ones added for quotes aren't doubled again.
            // For example, a "b" becomes "a \"b\"".
            return "\"" + word.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private string Closest(string name)
        {
            string best = null;
            var bestDistance = int.MaxValue;

            foreach (var candidate in _commands.Select(c => c.Name).Concat(Aliases.Keys))
            {
                // Both sides are lowered so case never counts as an edit.
                var d = Distance(name.ToLowerInvariant(), candidate.ToLowerInvariant());
                // Strictly less, so on a tie the earlier one wins: commands in registration order,
                // then aliases.
                if (d < bestDistance) { bestDistance = d; best = candidate; }
            }

            // Allows 1 edit for names under 6 characters and 2 from 6 up. For example, length 3
            // allows 1, 6 allows 2, and 9 is capped at 2.
            return bestDistance <= Math.Max(1, Math.Min(2, name.Length / 3)) ? best : null;
        }

        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (var j = 0; j <= b.Length; j++) d[0, j] = j;

            for (var i = 1; i <= a.Length; i++)
            {
                for (var j = 1; j <= b.Length; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                    // Swapping two neighbouring letters counts as one edit, so "hepl" is 1 from
                    // "help".
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            }

            return d[a.Length, b.Length];
        }

        private sealed class Job
        {
            public System.Collections.IEnumerator Steps;
            public string Name;
            public double WakeAt;
        }
    }
}
