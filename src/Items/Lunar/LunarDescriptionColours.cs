/*
 * Colours pattern matches in rich text: style tags are flattened into a per-character style list,
 * matched characters are marked cIsHealth, and the tags are rebuilt around runs of equal style.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Tweaks.Items.Lunar
{
	internal static class LunarDescriptionColours
	{
		internal static string Highlight(string source, string pattern)
		{
			StringBuilder text = new StringBuilder();
			List<string> styles = new List<string>();
			Stack<string> stack = new Stack<string>();
			// Only <style=...> and </style> tags are removed. Any other tag, and a < with no
			// closing >, stays as plain characters, so the pattern can match inside them.
			for (int i = 0; i < source.Length;)
			{
				if (source[i] == '<')
				{
					int end = source.IndexOf('>', i);
					if (end >= 0)
					{
						string tag = source.Substring(i, end - i + 1);
						if (tag.StartsWith("<style="))
						{
							stack.Push(tag.Substring(7, tag.Length - 8));
							i = end + 1;
							continue;
						}
						if (tag == "</style>")
						{
							if (stack.Count > 0) stack.Pop();
							i = end + 1;
							continue;
						}
					}
				}
				text.Append(source[i++]);
				styles.Add(stack.Count == 0 ? null : stack.Peek());
			}

			string plain = text.ToString();
			MatchCollection matches = Regex.Matches(plain, pattern, RegexOptions.IgnoreCase);
			// With no match the source is returned unchanged, keeping its exact tag layout.
			if (matches.Count == 0) return source;
			foreach (Match match in matches)
				for (int i = match.Index; i < match.Index + match.Length; i++)
					styles[i] = "cIsHealth";

			StringBuilder output = new StringBuilder();
			string current = null;
			// Output styles are never nested: a change closes the open style before opening the
			// next, so "<style=a>x<style=b>y</style></style>" comes back as
			// "<style=a>x</style><style=b>y</style>".
			for (int i = 0; i < plain.Length; i++)
			{
				if (current != styles[i])
				{
					if (current != null) output.Append("</style>");
					current = styles[i];
					if (current != null) output.Append("<style=" + current + ">");
				}
				output.Append(plain[i]);
			}
			if (current != null) output.Append("</style>");
			return output.ToString();
		}
	}
}
