// The host example: it does the host's part of the program and no more. It declares the host
// type the bridge binds, starts the program through HookController, and reads typed commands:
//   menu NAME [value]   state NAME value   signal NAME   quit
// A value is a C# literal (5, 2.5, true, "text", null); several values make an object[];
// a hex literal (0x...) takes int, uint, long or ulong by its size, as in C#; int[]{...} and
// string[]{...} make typed arrays, List<string>{...} a list of strings; new Type{Field=value, ...}
// makes an object of a type of the program (a list or array field takes {value, ...}).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DORDEREX;

public static class ExampleHost
{
	// Desktop bridge.
	public static void Shutdown() { Console.WriteLine("host: Shutdown"); }
	public static void Release() { Console.WriteLine("host: Release"); }
	public static void SetFlag(bool flag) { Console.WriteLine("host: SetFlag " + flag); }
	public static void Post(object item) { Console.WriteLine("host: Post " + item); }

	// Service bridge.
	public static void Close() { Console.WriteLine("host: Close"); }
	public static void Verify() { Console.WriteLine("host: Verify"); }
	public static void Enqueue(object item) { Console.WriteLine("host: Enqueue " + item); }
}

public static class Example
{
	public static void Main(string[] args)
	{
		bool service = args.Contains("--service");
		Process process = Process.GetCurrentProcess();
		process.StartInfo.Arguments = string.Join(" ", args);
		string folder = AppDomain.CurrentDomain.BaseDirectory;
		if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			folder += Path.DirectorySeparatorChar;
		using (FileStream log = new FileStream(folder + "example.log", FileMode.Create, FileAccess.Write))
			new HookController(service, typeof(ExampleHost), process, folder, log);
		Console.WriteLine("ready");

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				continue;
			if (line == "quit")
				break;
			try
			{
				Run(line);
			}
			catch (Exception ex)
			{
				Console.WriteLine("error: " + ex);
			}
		}
		Lifecycle.SessionEvents.Terminate();
		Console.WriteLine("bye");
	}

	static void Run(string line)
	{
		string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
		string rest = parts.Length > 2 ? parts[2] : null;
		switch (parts[0])
		{
			case "menu":
				{
					object value = rest == null ? null : ParseValues(rest);
					bool flag = HookController.TryDispatch((Bridges.MenuCommand)Enum.Parse(typeof(Bridges.MenuCommand), parts[1]), ref value);
					Console.WriteLine("flag: " + flag);
					Print("result", value, 0);
					break;
				}
			case "state":
				Console.WriteLine("flag: " + HookController.TryDispatchValue((Bridges.StateCommand)Enum.Parse(typeof(Bridges.StateCommand), parts[1]), rest == null ? null : ParseValues(rest)));
				break;
			case "signal":
				Console.WriteLine("flag: " + HookController.TryDispatchSignal((Bridges.PlayerCommand)Enum.Parse(typeof(Bridges.PlayerCommand), parts[1])));
				break;
			default:
				Console.WriteLine("unknown command: " + parts[0]);
				break;
		}
	}

	// Splits the text at top-level commas; one value stays itself, several make an object[].
	static object ParseValues(string text)
	{
		List<object> values = Split(text).Select(ParseValue).ToList();
		return values.Count == 1 ? values[0] : values.ToArray();
	}

	static List<string> Split(string text)
	{
		List<string> parts = new List<string>();
		int depth = 0, start = 0;
		bool quoted = false;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c == '"' && (i == 0 || text[i - 1] != '\\'))
				quoted = !quoted;
			else if (!quoted && c == '{')
				depth++;
			else if (!quoted && c == '}')
				depth--;
			else if (!quoted && depth == 0 && c == ',')
			{
				parts.Add(text.Substring(start, i - start).Trim());
				start = i + 1;
			}
		}
		parts.Add(text.Substring(start).Trim());
		return parts;
	}

	static object ParseValue(string text)
	{
		if (text == "null")
			return null;
		if (text == "true" || text == "false")
			return text == "true";
		if (text.StartsWith("\"") && text.EndsWith("\"") && text.Length >= 2)
			return text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
		if (text.StartsWith("int[]{") && text.EndsWith("}"))
			return Items(text).Select(item => (int)ParseValue(item)).ToArray();
		if (text.StartsWith("string[]{") && text.EndsWith("}"))
			return Items(text).Select(item => (string)ParseValue(item)).ToArray();
		if (text.StartsWith("List<string>{") && text.EndsWith("}"))
			return Items(text).Select(item => (string)ParseValue(item)).ToList();
		if (text.StartsWith("new ") && text.EndsWith("}"))
			return ParseObject(text.Substring(4));
		int number;
		if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
			return number;
		ulong hex;
		if (text.StartsWith("0x") && ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex))
			return hex <= int.MaxValue ? (object)(int)hex : hex <= uint.MaxValue ? (object)(uint)hex : hex <= long.MaxValue ? (object)(long)hex : hex;
		return double.Parse(text.TrimEnd('d', 'D'), CultureInfo.InvariantCulture);
	}

	// new Name{Field=value, ...}: the type is found by its name among the program's types.
	static object ParseObject(string text)
	{
		string name = text.Substring(0, text.IndexOf('{')).Trim();
		Type type = typeof(HookController).Assembly.GetTypes().First(t => t.Name == name);
		object result = Activator.CreateInstance(type);
		foreach (string item in Items(text))
		{
			int split = item.IndexOf('=');
			FieldInfo field = type.GetField(item.Substring(0, split).Trim());
			field.SetValue(result, Convert(item.Substring(split + 1).Trim(), field.FieldType));
		}
		return result;
	}

	static object Convert(string text, Type type)
	{
		if (text.StartsWith("{") && (type.IsArray || type.IsGenericType))
		{
			Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
			IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
			foreach (string item in Items(text))
				list.Add(Convert(item, element));
			if (!type.IsArray)
				return list;
			Array array = Array.CreateInstance(element, list.Count);
			list.CopyTo(array, 0);
			return array;
		}
		object value = ParseValue(text);
		if (value == null || type.IsInstanceOfType(value))
			return value;
		return type.IsEnum ? Enum.ToObject(type, value) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
	}

	static IEnumerable<string> Items(string text)
	{
		string inner = text.Substring(text.IndexOf('{') + 1, text.Length - text.IndexOf('{') - 2).Trim();
		return inner.Length == 0 ? new string[0] : (IEnumerable<string>)Split(inner);
	}

	// Prints a value: plain values as they are, lists item by item, objects by their public fields,
	// or by their public properties when they have no public fields.
	static void Print(string name, object value, int depth)
	{
		string indent = new string(' ', depth * 2);
		if (value == null || value is string || value.GetType().IsPrimitive || value is Enum || value is decimal || value is DateTime)
		{
			Console.WriteLine(indent + name + ": " + (value ?? "null"));
			return;
		}
		if (depth > 6)
		{
			Console.WriteLine(indent + name + ": " + value);
			return;
		}
		if (value is IEnumerable)
		{
			int index = 0;
			Console.WriteLine(indent + name + ": " + value.GetType().Name);
			foreach (object item in (IEnumerable)value)
				Print("[" + index++ + "]", item, depth + 1);
			return;
		}
		FieldInfo[] fields = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
		Console.WriteLine(indent + name + ": " + value.GetType().Name);
		foreach (FieldInfo field in fields)
			Print(field.Name, field.GetValue(value), depth + 1);
		if (fields.Length == 0)
			foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
				Print(property.Name, property.GetValue(value, null), depth + 1);
	}
}
