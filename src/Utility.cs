using PdfTools.Image;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdfTools.Shell
{
    public static class Utility
    {
        public static string NOT_IMPLEMENTED = "(not implemented)";

        public static string WrapText(string text, int maxLineLength, int indentSize)
        {
            var indent = new string(' ', indentSize);
            var sb = new StringBuilder();
            var lineLength = 0;
            foreach (var word in text.Split(' '))
            {
                // The +1 counts the trailing space. After a break the line length starts at the
                // indent, so later lines keep the same left margin.
                if (lineLength + word.Length + 1 > maxLineLength)
                {
                    sb.AppendLine();
                    sb.Append(indent);
                    lineLength = indentSize;
                }
                sb.Append(word + " ");
                lineLength += word.Length + 1;
            }

            return sb.ToString();
        }

        public static void AppendWrapText(this StringBuilder sb, string text, int maxLineLength = 100, int indentSize = 27)
        {
            sb.AppendLine(WrapText(text, maxLineLength, indentSize));
        }

        /// <summary>
        /// Single throws when no name matches or when more than one does; callers rely on this to
        /// reject unknown commands.
        /// </summary>
        public static ICommand GetCommandFromName(this ICommand command, string cmdName, IEnumerable<ICommand> commands)
        {
            return commands.Single(x => string.Equals(x.Name, cmdName, System.StringComparison.OrdinalIgnoreCase));
        }
    }

}
