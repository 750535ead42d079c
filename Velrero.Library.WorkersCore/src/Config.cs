/*
 * Keeps a flat key=value settings file beside the application in memory and persists every change.
 * The static constructor loads the file once, then the getters read the dictionary. When a key is
 * missing or its text fails to parse, a getter stores the default and the whole file is rewritten.
 * Dictionary access and saving share one lock, and Save runs only from SetValue with that lock
 * held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Velrero.Library.WorkersCore;

public static class Config
{
	private static readonly string _filePath;
	private static readonly Dictionary<string, string> _values;
	// Guards _values and the file, so threads that read or set values at once take turns.
	private static readonly object _sync = new();

	static Config()
	{
		_filePath = Path.Combine(
			AppContext.BaseDirectory,
			"config.cfg"
		);

		_values = new Dictionary<string, string>();

		Load();
	}

	/// <summary>
	/// A missing key is stored with defaultValue and written out, so the first read of any key adds
	/// it to the file.
	/// </summary>
	public static string GetStringValue(
		string key,
		string defaultValue = ""
	)
	{
		lock (_sync)
		{
			if (_values.TryGetValue(key, out var value))
			{
				return value;
			}

			SetValue(key, defaultValue);

			return defaultValue;
		}
	}

	/// <summary>
	/// Unlike GetStringValue, a miss leaves both the dictionary and the file unchanged.
	/// </summary>
	public static bool TryGetStringValue(
		string key,
		out string value
	)
	{
		lock (_sync)
		{
			if (_values.TryGetValue(key, out var found))
			{
				value = found;
				return true;
			}
		}

		value = string.Empty;

		return false;
	}

	public static int GetIntValue(
		string key,
		int defaultValue = 0
	)
	{
		var value = GetStringValue(
			key,
			defaultValue.ToString(
				CultureInfo.InvariantCulture
			)
		);

		// Text that fails to parse, such as "abc", is overwritten with defaultValue, so later
		// reads return the default without parsing again.
		if (
			int.TryParse(
				value,
				out var parsed
			)
		)
		{
			return parsed;
		}

		SetValue(key, defaultValue);

		return defaultValue;
	}

	public static double GetDoubleValue(
		string key,
		double defaultValue = 0
	)
	{
		var value = GetStringValue(
			key,
			defaultValue.ToString(
				CultureInfo.InvariantCulture
			)
		);

		if (
			double.TryParse(
				value,
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out var parsed
			)
		)
		{
			return parsed;
		}

		SetValue(key, defaultValue);

		return defaultValue;
	}

	public static bool GetBoolValue(
		string key,
		bool defaultValue = false
	)
	{
		var value = GetStringValue(
			key,
			defaultValue.ToString()
		);

		if (
			bool.TryParse(
				value,
				out var parsed
			)
		)
		{
			return parsed;
		}

		SetValue(key, defaultValue);

		return defaultValue;
	}

	public static void SetValue(
		string key,
		string value
	)
	{
		lock (_sync)
		{
			// Each call rewrites the entire file, costing one full write per key set.
			_values[key] = value;

			Save();
		}
	}

	public static void SetValue(
		string key,
		int value
	) =>
		SetValue(
			key,
			value.ToString()
		);

	public static void SetValue(
		string key,
		double value
	) =>
		SetValue(
			key,
			value.ToString(
				CultureInfo.InvariantCulture
			)
		);

	public static void SetValue(
		string key,
		bool value
	) =>
		SetValue(
			key,
			value.ToString()
		);

	private static void Load()
	{
		if (!File.Exists(_filePath))
		{
			return;
		}

		foreach (
			var line in File.ReadAllLines(
				_filePath
			)
		)
		{
			if (
				string.IsNullOrWhiteSpace(
					line
				)
			)
			{
				continue;
			}

			var separatorIndex =
				line.IndexOf('=');

			// Lines with no '=' or a leading '=' are skipped. Only the first '=' splits the line,
			// so "a = b=c" gives key "a" and value "b=c".
			if (
				separatorIndex <= 0
			)
			{
				continue;
			}

			var key =
				line[
					..separatorIndex
				].Trim();

			var value =
				line[
					(
						separatorIndex
						+ 1
					)..
				].Trim();

			// A repeated key keeps the value from its last line.
			_values[key] =
				value;
		}
	}

	private static void Save()
	{
		var directory =
			Path.GetDirectoryName(
				_filePath
			);

		if (
			!string.IsNullOrWhiteSpace(
				directory
			)
		)
		{
			Directory.CreateDirectory(
				directory
			);
		}

		// The file is truncated and rebuilt from the dictionary, so lines skipped during Load do
		// not survive a save.
		using var writer =
			new StreamWriter(
				_filePath,
				append: false
			);

		foreach (
			var pair in _values
		)
		{
			writer.WriteLine(
				$"{pair.Key}={pair.Value}"
			);
		}
	}
}
