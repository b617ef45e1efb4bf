// Replacement for the SDK's signer: incremental updates appended to a document.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace PdfTools.Sign
{
    /// <summary>
    /// An incremental update: changed and new objects appended after the file's bytes, with their
    /// own cross-reference section and a trailer that points back at the previous one, so the
    /// earlier bytes (and the signatures over them) stay as they are.
    /// </summary>
    internal class Update
    {
        /// <summary>
        /// An object to write: an existing one with changed entries, or a new one.
        /// </summary>
        class Entry
        {
            public int Number, Generation;
            public PdfObject Source;
            public string Text;
            public byte[] Stream;
            public readonly Dictionary<string, string> Set = new();
            public readonly Dictionary<string, List<string>> Append = new();
            public readonly List<string> ArrayAppend = new();
        }

        readonly byte[] bytes;
        readonly string trailer;
        readonly int prev;
        int size;
        readonly List<Entry> entries = new();
        readonly Dictionary<PdfObject, Entry> changed = new();

        internal Update(Pdf.Document document)
        {
            bytes = document.Bytes;
            var text = Encoding.Latin1.GetString(bytes);
            var startxref = Regex.Matches(text, @"startxref\s+(\d+)").LastOrDefault()
                ?? throw new CorruptException("The PDF document has no cross-reference section.");
            prev = int.Parse(startxref.Groups[1].Value, CultureInfo.InvariantCulture);
            trailer = text.Substring(prev, startxref.Index - prev);
            if (trailer.Contains("/Encrypt") || document.Password != null)
                throw new ProcessingException("Encrypted documents can't be signed or updated incrementally.");
            size = Math.Max(int.Parse(Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture),
                document.Pdf.Internals.GetAllObjects().Select(o => o.Reference?.ObjectNumber ?? 0).DefaultIfEmpty(0).Max() + 1);
            Catalog = document.Pdf.Internals.Catalog;
        }

        internal PdfDictionary Catalog { get; }

        /// <summary>
        /// A new object; its number is returned at once, so objects can refer to each other.
        /// </summary>
        internal int Add(string text = null, byte[] stream = null)
        {
            var entry = new Entry { Number = size++, Text = text, Stream = stream };
            entries.Add(entry);
            return entry.Number;
        }

        internal void Replace(int number, string text, byte[] stream = null)
        {
            var entry = entries.First(e => e.Number == number);
            entry.Text = text;
            entry.Stream = stream;
        }

        /// <summary>
        /// The object rewritten by this update: an indirect object keeps its number, a direct one
        /// (or a new dictionary) gets a new number, which the caller puts where it belongs.
        /// </summary>
        Entry Change(PdfObject o)
        {
            if (!changed.TryGetValue(o, out var entry))
            {
                entry = o.Reference != null
                    ? new Entry { Number = o.Reference.ObjectNumber, Generation = o.Reference.GenerationNumber, Source = o }
                    : new Entry { Number = size++, Source = o };
                changed[o] = entry;
                entries.Add(entry);
            }
            return entry;
        }

        internal string Ref(PdfObject o) => o.Reference != null ? Ref(o.Reference) : $"{Change(o).Number} 0 R";

        static string Ref(PdfReference r) => $"{r.ObjectNumber} {r.GenerationNumber} R";

        /// <summary>
        /// Sets an entry of a dictionary to a value written as PDF; null removes the entry.
        /// </summary>
        internal void Set(PdfDictionary dictionary, string key, string value) => Change(dictionary).Set[key] = value;

        /// <summary>
        /// Appends an item to the array under the key, creating it when it is missing.
        /// </summary>
        internal void Append(PdfDictionary dictionary, string key, string item)
        {
            if (dictionary.Elements[key] is PdfReference { Value: PdfArray array })
                Change(array).ArrayAppend.Add(item);
            else
            {
                var entry = Change(dictionary);
                if (!entry.Append.TryGetValue(key, out var list))
                    entry.Append[key] = list = new List<string>();
                list.Add(item);
            }
        }

        /// <summary>
        /// The file's bytes followed by the update.
        /// </summary>
        internal byte[] Write()
        {
            var output = new MemoryStream();
            output.Write(bytes);
            if (bytes.Length > 0 && bytes[^1] != '\n' && bytes[^1] != '\r')
                output.WriteByte((byte)'\n');
            var offsets = new SortedDictionary<int, (long, int)>();
            foreach (var entry in entries)
            {
                offsets[entry.Number] = (output.Position, entry.Generation);
                var text = entry.Source == null ? entry.Text : Serialize(entry);
                if (entry.Source is PdfDictionary { Stream: not null } streamDictionary)
                    throw new ProcessingException("Stream objects are not rewritten: " + streamDictionary.Reference);
                if (entry.Stream != null)
                    text = Regex.Replace(text.TrimEnd(), @">>$", $" /Length {entry.Stream.Length} >>");
                WriteAscii(output, $"{entry.Number} {entry.Generation} obj\n{text}\n");
                if (entry.Stream != null)
                {
                    WriteAscii(output, "stream\n");
                    output.Write(entry.Stream);
                    WriteAscii(output, "\nendstream\n");
                }
                WriteAscii(output, "endobj\n");
            }

            var xref = output.Position;
            var sb = new StringBuilder("xref\n");
            var numbers = offsets.Keys.ToList();
            for (int i = 0; i < numbers.Count;)
            {
                int j = i;
                while (j + 1 < numbers.Count && numbers[j + 1] == numbers[j] + 1)
                    j++;
                sb.Append($"{numbers[i]} {j - i + 1}\n");
                for (int k = i; k <= j; k++)
                    sb.Append($"{offsets[numbers[k]].Item1:D10} {offsets[numbers[k]].Item2:D5} n\r\n");
                i = j + 1;
            }
            sb.Append($"trailer\n<< /Size {size} /Root {Ref(Catalog.Reference)}");
            foreach (var key in new[] { "Info", "ID" })
                if (Regex.Match(trailer, key == "ID" ? @"/ID\s*\[[^\]]*\]" : @"/Info\s+\d+\s+\d+\s+R") is { Success: true } m)
                    sb.Append(' ').Append(m.Value);
            sb.Append($" /Prev {prev} >>\nstartxref\n{xref}\n%%EOF\n");
            WriteAscii(output, sb.ToString());
            return output.ToArray();
        }

        static void WriteAscii(Stream stream, string text) => stream.Write(Encoding.Latin1.GetBytes(text));

        string Serialize(Entry entry)
        {
            if (entry.Source is PdfArray array)
                return "[" + string.Join(" ", array.Elements.Select(e => Serialize(e, Ref)).Concat(entry.ArrayAppend)) + "]";
            var dictionary = (PdfDictionary)entry.Source;
            var sb = new StringBuilder("<<");
            foreach (var key in dictionary.Elements.Keys)
            {
                if (entry.Set.ContainsKey(key))
                    continue;
                sb.Append(' ').Append(Name(key)).Append(' ');
                if (entry.Append.TryGetValue(key, out var items))
                    sb.Append('[').Append(string.Join(" ", (dictionary.Elements.GetArray(key)?.Elements ?? Enumerable.Empty<PdfItem>())
                        .Select(e => Serialize(e, Ref)).Concat(items))).Append(']');
                else
                    sb.Append(Serialize(dictionary.Elements[key], Ref));
            }
            foreach (var (key, value) in entry.Set.Where(s => s.Value != null))
                sb.Append(' ').Append(Name(key)).Append(' ').Append(value);
            foreach (var (key, items) in entry.Append.Where(a => !dictionary.Elements.ContainsKey(a.Key)))
                sb.Append(' ').Append(Name(key)).Append(" [").Append(string.Join(" ", items)).Append(']');
            return sb.Append(" >>").ToString();
        }

        /// <summary>
        /// Copies an object of another document (with all it refers to) into this update and
        /// returns a reference to it.
        /// </summary>
        internal string Import(PdfObject o, Dictionary<PdfObject, int> map)
        {
            if (map.TryGetValue(o, out var number))
                return $"{number} 0 R";
            map[o] = number = Add();
            string refs(PdfReference r) => Import(r.Value, map);
            if (o is PdfDictionary { Stream: not null } stream)
            {
                var dictionary = "<<" + string.Concat(stream.Elements.Keys.Where(k => k != "/Length").Select(k => $" {Name(k)} {Serialize(stream.Elements[k], refs)}")) + " >>";
                Replace(number, dictionary, stream.Stream.Value);
            }
            else
                Replace(number, Serialize(o, refs, true));
            return $"{number} 0 R";
        }

        /// <summary>
        /// Writes an item in PDF syntax; indirect objects inside it are written as references.
        /// </summary>
        internal static string Serialize(PdfItem item, Func<PdfReference, string> refs, bool top = false)
        {
            switch (item)
            {
                case null:
                case PdfNull:
                    return "null";
                case PdfReference r:
                    return refs(r);
                case PdfObject o when !top && o.Reference != null:
                    return refs(o.Reference);
                case PdfName n:
                    return Name(n.Value);
                case PdfString s:
                    return String(s.Value);
                case PdfBoolean b:
                    return b.Value ? "true" : "false";
                case PdfInteger i:
                    return i.Value.ToString(CultureInfo.InvariantCulture);
                case PdfLongInteger l:
                    return l.Value.ToString(CultureInfo.InvariantCulture);
                case PdfReal d:
                    return Number(d.Value);
                case PdfRectangle rect:
                    return $"[{Number(rect.X1)} {Number(rect.Y1)} {Number(rect.X2)} {Number(rect.Y2)}]";
                case PdfArray a:
                    return "[" + string.Join(" ", a.Elements.Select(e => Serialize(e, refs))) + "]";
                case PdfDictionary d:
                    return "<<" + string.Concat(d.Elements.Keys.Select(k => $" {Name(k)} {Serialize(d.Elements[k], refs)}")) + " >>";
                default:
                    return item.ToString();
            }
        }

        internal static string Number(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);

        internal static string Name(string name)
        {
            var sb = new StringBuilder("/");
            foreach (var c in Encoding.UTF8.GetBytes(name.TrimStart('/')))
                sb.Append(c is > 0x20 and < 0x7F && !"#()<>[]{}/%".Contains((char)c) ? ((char)c).ToString() : $"#{c:X2}");
            return sb.ToString();
        }

        /// <summary>
        /// A text string: a literal for plain text, else UTF-16BE with byte order mark in hex.
        /// </summary>
        internal static string String(string text)
        {
            if (text.All(c => c >= 0x20 && c < 0x7F))
                return "(" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            if (text.All(c => c < 0x100))
                return "<" + Convert.ToHexString(Encoding.Latin1.GetBytes(text)) + ">";
            return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text)) + ">";
        }

        internal static string Date(DateTimeOffset time)
        {
            var offset = time.Offset;
            return String("D:" + time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + (offset == TimeSpan.Zero ? "Z" : $"{(offset < TimeSpan.Zero ? '-' : '+')}{Math.Abs(offset.Hours):D2}'{Math.Abs(offset.Minutes):D2}'"));
        }
    }
}
