/*
 * Stores launcher preferences as strings, ints and floats. Outside the web player, values live in
 * static dictionaries filled from a tab-separated file under Application.persistentDataPath on the
 * first Get or Set. Save writes them back only after a change. In the web player every call goes
 * straight to Unity's PlayerPrefs.
 */
using System.Collections.Generic;

using UnityEngine;
using System;
using System.IO;

public class PlayerPrefsEx {
	
	private const string PrefsFile = "/LauncherPrefs.txt";
	
	public PlayerPrefsEx() {
	}

	/// <summary>
	/// Separate maps per type, so one key can hold a string, an int and a float at once.
	/// </summary>
	private static Dictionary<string,string> strings = new Dictionary<string, string>();
	private static Dictionary<string,int> ints = new Dictionary<string, int>();
	private static Dictionary<string,float> floats = new Dictionary<string, float>();

	/// <summary>
	/// isDirty is set only when a Set call changes a value; isLoaded makes the file load just once.
	/// </summary>
	private static bool isDirty = false;
	private static bool isLoaded = false;
	
	private static bool IsUsingAlternateSaveFormat {
		get {
			return !Application.isWebPlayer;
		}
	}
	
	private static void LoadPrefsFile() {
		strings.Clear ();
		ints.Clear ();
		floats.Clear ();
		string targetPath = Application.persistentDataPath + PrefsFile;
		Debug.Log ("Loading preferences from " + targetPath);
		if (File.Exists (targetPath)) {
			string[] pieces = File.ReadAllLines(targetPath);
			foreach (string piece in pieces) {
				ProcessPrefsLine(piece);
			}
		}
	}
	
	private static void LoadPrefsFileOnce() {
		if (!isLoaded) {
			LoadPrefsFile();
			isLoaded = true;
		}
	}
	
	/// <summary>
	/// Expects 'type&lt;TAB&gt;key&lt;TAB&gt;value' with type s, i or f; shorter lines are skipped
	/// with a warning, and extra fields or unknown types are ignored. A key must not repeat within
	/// a type, since Dictionary.Add throws on a repeat. An unparsable number is still stored, as
	/// the 0 TryParse leaves.
	/// </summary>
	private static void ProcessPrefsLine(string line) {
		string[] pieces = line.Split (new char[]{ '\t' });
		if (pieces.Length < 3) {
			Debug.LogWarning ("Error in preferences file: " + line + " - invalid format!");
			return;
		}
		switch (pieces [0]) {
		case "s":
			strings.Add (pieces [1], pieces [2]);
			break;
		case "i":
			{
				int parsed;
				if (!Int32.TryParse (pieces [2], out parsed))
					Debug.LogWarning ("Error in preferences file: " + line + " - not an int!");
				ints.Add (pieces [1], parsed);
			}
			break;
		case "f":
			{
				float parsed;
				if (!float.TryParse (pieces [2], out parsed))
					Debug.LogWarning ("Error in preferences file: " + line + " - not a float!");
				floats.Add (pieces [1], parsed);
			}
			break;
		}
	}
	
	/// <summary>
	/// Writes one line per key in the format ProcessPrefsLine reads, replacing the whole file.
	/// </summary>
	private static void SavePrefs() {
		System.Text.StringBuilder totxtbuild = new System.Text.StringBuilder ();
		
		foreach (string k in strings.Keys) {
			totxtbuild.Append ("s\t").Append (k).Append ('\t').Append (strings [k]).Append ('\n');
		}
		foreach (string k in ints.Keys) {
			totxtbuild.Append ("i\t").Append (k).Append ('\t').Append (ints [k]).Append ('\n');
		}
		foreach (string k in floats.Keys) {
			totxtbuild.Append ("f\t").Append (k).Append ('\t').Append (floats [k]).Append ('\n');
		}
		
		File.WriteAllText (Application.persistentDataPath + PrefsFile, totxtbuild.ToString ());
	}
	
	/// <summary>
	/// Without a change since the last save, isDirty is false and the file is left untouched.
	/// </summary>
	public static void Save() {
		if (IsUsingAlternateSaveFormat) {
			if (isDirty) {
				SavePrefs ();
				isDirty = false;
			}
		} else {
			PlayerPrefs.Save();
		}
	}
	
	public static void SetString(string key, string val) {
		if (IsUsingAlternateSaveFormat) {
			LoadPrefsFileOnce();
			if (!strings.ContainsKey(key) || strings[key] != val) {
				strings[key] = val;
				isDirty = true;
			}
		} else {
			PlayerPrefs.SetString(key,val);
		}
	}
	public static void SetInt(string key, int val) {
		if (IsUsingAlternateSaveFormat) {
			LoadPrefsFileOnce();
			if (!ints.ContainsKey(key) || ints[key] != val) {
				ints[key] = val;
				isDirty = true;
			}
		} else {
			PlayerPrefs.SetInt(key,val);
		}
	}
	public static void SetFloat(string key, float val) {
		if (IsUsingAlternateSaveFormat) {
			LoadPrefsFileOnce();
			if (!floats.ContainsKey(key) || floats[key] != val) {
				floats[key] = val;
				isDirty = true;
			}
		} else {
			PlayerPrefs.SetFloat(key,val);
		}
	}
	public static string GetString(string key, string defval) {
		if (IsUsingAlternateSaveFormat) {
			LoadPrefsFileOnce();
			if (strings.ContainsKey(key))
				return strings[key];
			return defval;
		} else {
			return PlayerPrefs.GetString(key,defval);
		}
	}
	public static int GetInt(string key, int defval) {
		if (IsUsingAlternateSaveFormat) {
			LoadPrefsFileOnce();
			if (ints.ContainsKey(key))
				return ints[key];
			return defval;
		} else {
			return PlayerPrefs.GetInt(key,defval);
		}
	}
	public static float GetFloat(string key, float defval) {
		if (IsUsingAlternateSaveFormat) {
			LoadPrefsFileOnce();
			if (floats.ContainsKey(key))
				return floats[key];
			return defval;
		} else {
			return PlayerPrefs.GetFloat(key,defval);
		}
	}

}
