using System;
using System.Collections.Generic;
using System.IO;
using Galvaza.Shared.Json;

namespace TryGenerateContentAndParse
{
	/// <summary>
	/// A sample class that a generated reply is repaired into.
	/// </summary>
	public class Character
	{
		public string Name { get; set; }
		public int Level { get; set; }
		public List<string> Skills { get; set; } = new List<string>();
	}

	public static class Program
	{
		/// <summary>
		/// Repairs the generated reply read from the file named by the first argument, else from standard input.
		/// </summary>
		public static void Main(string[] args)
		{
			// Reads the whole input before repairing, so piped input must be closed before any
			// output appears.
			string reply = args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
			JsonRepairResult<Character> result = reply.RepairJson<Character>();

			Console.WriteLine(result.Summary());
			Console.WriteLine(result.RepairedJson);
			// Analysis may be null, and then an empty line is printed.
			Console.WriteLine(result.Analysis?.Summary());
		}
	}
}
