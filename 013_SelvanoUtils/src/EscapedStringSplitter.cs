using System.Text;
using System.Text.RegularExpressions;

namespace Selvano.Utils
{
    /// <summary>
    /// Splits text on a separator that the escape (a regular expression, such as "\\\\" for a
    /// backslash) does not precede; the parts come back with the escapes removed.
    /// </summary>
    public class EscapedStringSplitter
    {
        private readonly string _separator;
        private readonly Regex _escape;

        public EscapedStringSplitter(string separator, string escapePattern)
        {
            _separator = separator;
            _escape = new Regex(@"\G(?:" + escapePattern + ")");
        }

        public IEnumerable<string> Split(string text)
        {
            if (text == null) yield break;
            var part = new StringBuilder();
            var i = 0;
            while (i < text.Length)
            {
                var escape = _escape.Match(text, i);
                if (escape.Success && escape.Length > 0 && i + escape.Length < text.Length)
                {
                    part.Append(text[i + escape.Length]);
                    i += escape.Length + 1;
                }
                else if (string.CompareOrdinal(text, i, _separator, 0, _separator.Length) == 0)
                {
                    yield return part.ToString();
                    part.Clear();
                    i += _separator.Length;
                }
                else
                {
                    part.Append(text[i]);
                    i++;
                }
            }
            yield return part.ToString();
        }
    }
}
