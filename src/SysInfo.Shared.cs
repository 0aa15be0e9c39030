using System.Text;

public partial class Utilities
{
	public partial class Conversions
	{
		public partial class ԭ
		{
			/// <summary>
			/// Turns text into a token that is safe in a file name: every character other than a
			/// letter or digit becomes replacement; with collapse, runs of it shrink to one and it
			/// is trimmed from both ends. Example: "Notebook 14 (A)" gives "Notebook_14_A".
			/// </summary>
			public static string aya(string text, char replacement, bool collapse)
			{
				StringBuilder result = new StringBuilder(text.Length);
				foreach (char c in text)
				{
					bool keep = char.IsLetterOrDigit(c);
					if (!keep && collapse && (result.Length == 0 || result[result.Length - 1] == replacement))
						continue;
					result.Append(keep ? c : replacement);
				}
				if (collapse && result.Length > 0 && result[result.Length - 1] == replacement)
					result.Length--;
				return result.ToString();
			}
		}
	}
}
