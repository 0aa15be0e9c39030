namespace NHC_DEFINITION
{
	using System;

	/// <summary>
	/// The program's start arguments.
	/// </summary>
	public static class Arguments
	{
		/// <summary>
		/// Whether the arguments hold the key as one of their words; a missing key matches nothing.
		/// </summary>
		public static bool Matches(string key, string arguments)
		{
			if (string.IsNullOrEmpty(key) || arguments == null)
				return false;
			return Array.IndexOf(arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), key) >= 0;
		}
	}
}
