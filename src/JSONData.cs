using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public struct JSONData {
	private object o;
	
	public JSONData(object obj) {
		this.o = obj;
	}
	

	public int AsInt() {
		return AsInt(0);
	}
	
	public long AsLong() {
		return AsLong(0);
	}
	
	public int AsInt(int defaultValue) {
		if (o == null) {
			return defaultValue;
		}
		else if (o.GetType() == typeof(double)) {
			return (int)((double)o);
		}
		else if (o.GetType() == typeof(string) && !o.ToString().Equals(string.Empty)) {
			int i=0;
			if (!int.TryParse((string)o, out i)) {
				#if !NO_UNITY
				Debug.LogError("Can't transform '"+((string)o)+"' to an int");
				#endif
				i = defaultValue;
			}
			return i;
		}
		else if (o.GetType() == typeof(bool)) {
			return ((bool)o)?1:0;
		}
		return defaultValue;
	}
	
	public long AsLong(long defaultValue) {
		if (o == null) {
			return defaultValue;
		}
		else if (o.GetType() == typeof(double)) {
			return (long)((double)o);
		}
		else if (o.GetType() == typeof(string) && !o.ToString().Equals(string.Empty)) {
			long i=0L;
			if (!long.TryParse((string)o, out i)) {
				#if !NO_UNITY
				Debug.LogError("Can't transform '"+((string)o)+"' to a long");
				#endif
				i = defaultValue;
			}
			return i;
		}
		else if (o.GetType() == typeof(bool)) {
			return ((bool)o)?1:0;
		}
		return defaultValue;
	}

	public double AsDouble() {
		return AsDouble(0);
	}
	
	public double AsDouble(double defaultValue) {
		if (o == null) {
			return defaultValue;
		}
		else if (o.GetType() == typeof(double)) {
			return (double)o;
		}
		else if (o.GetType() == typeof(string) && !o.ToString().Equals(string.Empty)) {
			try {
				return Double.Parse((string)o, System.Globalization.CultureInfo.InvariantCulture);
			} catch (FormatException) {
				#if !NO_UNITY
				Debug.LogError("Not a valid double: "+o.ToString());
				#endif
				return defaultValue;
			}
		}
		else if (o.GetType() == typeof(bool)) {
			return ((bool)o)?1:0;
		}
		return defaultValue;
	}

	public string AsString() {
		return AsString(String.Empty);
	}
	
	public string AsString(string defaultValue) {
		return (o != null)? o.ToString() : defaultValue;
	}

	public bool AsBool() {
		return AsBool(false);
	}

	public bool AsBool(bool defaultValue) {
		if (o == null) {
			return defaultValue;
		}
		else if (o.GetType() == typeof(bool)) {
			return (bool)o;
		}
		else if (o.GetType() == typeof(double)) {
			return ((double)o) == 0?false:true;
		}
		else if (o.GetType() == typeof(int)) {
			return ((int)o) == 0?false:true;
		}
		else if (o.GetType() == typeof(string)) {
			bool b;
			return Boolean.TryParse((string)o, out b) ? b : defaultValue;
		}

		return defaultValue;
	}

	public bool IsNull() {
		return (this.o == null);
	}
	
	
	/// <summary>
	/// Tell if we have a value under that key
	/// </summary>
	public bool Contains(string key) {
		Hashtable ht = (this.o as Hashtable);
		if (ht != null) {
			return ht.ContainsKey(key);
		}
		return false;
	}
	
	public JSONData Get(string key) {
		Hashtable ht = (this.o as Hashtable);
		if (ht != null && ht.ContainsKey(key)) {
			return new JSONData(ht[key]);
		}
		return new JSONData(null);
	}
	public JSONData Get(int idx) {
		ArrayList al = (this.o as ArrayList);
		if (al != null && idx < al.Count) {
			return new JSONData(al[idx]);
		}
		return new JSONData(null);
	}

	public int Count() {
		ArrayList al = (this.o as ArrayList);
		if (al != null) {
			return al.Count;
		}
		Hashtable ht = (this.o as Hashtable);
		if (ht != null) {
			return ht.Count;
		}
		return 0;
	}

	public List<string> Keys() {
		Hashtable ht = (this.o as Hashtable);
		if (ht != null) {
			List<string> keys = new List<string>();
			foreach (string key in ht.Keys) {
				keys.Add(key);
			}
			return keys;
		}
		return new List<string>();
	}
	
	public string[] AsStringArray(bool defaultToNullIfMissing = false) {
		ArrayList al = (this.o as ArrayList);
		if (al != null) {
			string[] result = new string[al.Count];
			int i=0;
			foreach (string s in al) {
				result[i++] = s;
			}
			return result;
		}
		return defaultToNullIfMissing?null:new string[0];
	}
	
	#region Json serialization
	#region Serialization of JSONData
	public override string ToString() {
		StringBuilder sb = new StringBuilder();
		Dump(sb);
		return sb.ToString();
	}

	public void Dump(StringBuilder sb) {
		if (this.o == null) {
			sb.Append("null");
			return;
		}

		Hashtable ht = (this.o as Hashtable);
		if (ht != null) {
			sb.Append("{ ");
			bool first = true;
			foreach (DictionaryEntry de in ht) {
				if (!first) {
					sb.Append(", ");
				}           
				first = false;
				sb.Append('\"');
				sb.Append(de.Key);
				sb.Append("\" : ");
				JSONData jd = new JSONData(de.Value);
				jd.Dump(sb);
			}
			sb.Append(" }");
		}
		else {
			ArrayList array = (this.o as ArrayList);
			if (array != null) {
				sb.Append("[ ");
				for (int i=0; i<array.Count; ++i) {
					new JSONData(array[i]).Dump(sb);
					if (i < array.Count-1) {
						sb.Append(", ");
					}
				}
				sb.Append(" ]");
			}
			else if (this.o.GetType() == typeof(string)) {
				string theString = (string)o;
				sb.Append("\"");
				for (int i = 0; i < theString.Length; i++) {
					switch (theString[i]) {
					  case '\t': sb.Append("\\t"); break;
					  case '\r': sb.Append("\\r"); break;
					  case '\n': sb.Append("\\n"); break;
					  case '"':
					  case '\\':
						sb.Append('\\');
						sb.Append(theString[i]);
						break;
					  default:
						if (theString[i] < ' ') {
							sb.Append("\\u").Append(((int)theString[i]).ToString("x4"));
						} else {
							sb.Append(theString[i]);
						}
						break;
					}
				}
				sb.Append("\"");
			}
			else if (this.o.GetType() == typeof(bool)) {
				if ((bool)o == false) {
					sb.Append("false");
				}
				else {
					sb.Append("true");
				}
			}
			else {
				sb.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
			}
		}
	}
	#endregion // Serialization of JSONData
}

	#region Deserialization of JSONData
	public class JSONParser {
	    protected enum Token : int {
	        None        = 0,
	        BeginObject = 1,
	        EndObject   = 2,
	        BeginArray,
	        EndArray,
	        Colon,
	        Comma,
	        String,
	        Number,
	        True,
	        False,
	        Null
	    };
	
		protected string errorMsg;
		protected int errorPos;
		
		protected char[] input;
		
		public JSONParser() {}
		
		public string GetLastError() {
			if (errorMsg != null) {
				if (errorPos < input.Length) {
					char[] excerpt = new char[Math.Min(10, input.Length-errorPos)];
					Array.Copy(input, errorPos, excerpt, 0, excerpt.Length);
					return errorMsg + " (position "+errorPos+") >>> " + new string(excerpt);
				}
				return errorMsg + " (position "+errorPos+")";
			}
			return String.Empty;
		}
		
	    public JSONData Parse(string jsonText) {
			errorMsg = null;
			errorPos = 0;
			input = jsonText.ToCharArray();
			
			int pos = 0;
			bool success=true;
			object jo = ParseValue(ref pos, ref success);
			if (!success) {
				errorPos = pos;
				//no need to throw exception, we have the message already
				return new JSONData(null);
			}
	        return new JSONData(jo);
	    }
	
	    private object ParseValue(ref int pos, ref bool success) {
	        double numberValue;
			string stringValue;
	
	        Token nextToken = GetNextToken(ref pos, out numberValue, out stringValue);
			
			success = true;
	        switch(nextToken) {
	            case Token.BeginArray:
	                return ParseArray(ref pos, ref success);
	            case Token.BeginObject:
	                return ParseObject(ref pos, ref success);
	            case Token.True:
	                return true;
	            case Token.False:
	                return false;
	            case Token.Null:
	                return null;
	            case Token.String:
	                return stringValue;
	            case Token.Number:
	                return numberValue;
	            default:
					errorMsg = "Unexpected token " + nextToken;
					success = false;
	                return null;
	        }
	    }
	
	    private ArrayList ParseArray(ref int pos, ref bool success) {
	        var array = new ArrayList();
			bool finished = false;
	
	        while (!finished) {
	            int markerPos = pos;
				double tmpDouble;
				string tmpString;
	            Token nextToken = GetNextToken(ref pos, out tmpDouble, out tmpString);
				switch(nextToken) {
					case Token.None: {
						errorMsg = "Unclosed array";
						success = false;
						return null;
					}
					case Token.EndArray: {
						finished = true;
						break;
					}
					case Token.Comma: {
						break;
					 }
					default: {
						pos = markerPos;
		
		                object value = ParseValue(ref pos, ref success);
						if (!success) {
							return null;
						}
		                array.Add(value);
						break;
					}
				}
	        }
	
	        return array;
	    }
	
	    private object ParseObject(ref int pos, ref bool success) {
			Hashtable table = new Hashtable();
	
	        while (true) {
				double dummynum;
				string fieldName;
	
	            Token nextToken = GetNextToken(ref pos, out dummynum, out fieldName);
	            if (nextToken == Token.Comma) {
	                continue;
				}
	            else if (nextToken == Token.EndObject) {
	                break;
				}
				else if (nextToken != Token.String) {
					errorMsg = "Expected field name, not " + nextToken;
					success = false;
					return null;
				}
				string name = fieldName;
				
	            nextToken = GetNextToken(ref pos, out dummynum, out fieldName);
				if (nextToken != Token.Colon) {
					errorMsg = "Expected colon";
					success = false;
					return null;
				}
	
	            object value = ParseValue(ref pos, ref success);
				if (!success) {
					return value;
				}
	
	            table[name] = value;
	        }
	
	        return table;
	    }
	
	    private Token GetNextToken(ref int pos, out double numberValue, out string stringValue) {
			numberValue = 0;
			stringValue = null;
	
	        // Ignore white space
	        while (pos < input.Length && " \t\r\n".IndexOf(input[pos]) != -1) {
	            pos ++;
			}
	        if (pos >= input.Length) {
	            return Token.None;
			}
	
	        switch (input[pos]) {
	            case '{':
	                pos++;
	                return Token.BeginObject;
	            case '}':
	                pos++;
	                return Token.EndObject;
	            case '[':
	                pos++;
	                return Token.BeginArray;
	            case ']':
	                pos++;
	                return Token.EndArray;
	            case ':':
	                pos++;
	                return Token.Colon;
	            case ',':
	                pos++;
	                return Token.Comma;
	        }
			
			//number value
			if (("0123456789-").IndexOf(input[pos]) != -1) {
				int startPos = pos;
				while (pos < input.Length && ("0123456789-.eE+").IndexOf(input[pos]) != -1) {
		            pos ++;
				}
				char[] tmp = new char[pos-startPos];
				Array.Copy(input, startPos, tmp, 0, pos-startPos);
				if (!Double.TryParse(new string(tmp), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numberValue)) {
					return Token.None;
				}
				return Token.Number;
			}
			
			//true
			if (pos+4 <= input.Length && input[pos+0] == 't' && input[pos+1] == 'r' && input[pos+2] == 'u' && input[pos+3] == 'e') {
				pos += 4;
				return Token.True;
			}
	
			//false
			if (pos+5 <= input.Length && input[pos+0] == 'f' && input[pos+1] == 'a' && input[pos+2] == 'l' && input[pos+3] == 's' && input[pos+4] == 'e') {
				pos += 5;
				return Token.False;
			}
	
			//null
			if (pos+4 <= input.Length && input[pos+0] == 'n' && input[pos+1] == 'u' && input[pos+2] == 'l' && input[pos+3] == 'l') {
				pos += 4;
				return Token.Null;
			}
	
			//string
			if (input[pos] == '"') {
	            pos++;
				stringValue = String.Empty;
				while (pos < input.Length && input[pos] != '"') {
	                // Check for escaped characters
	                if (input[pos] == '\\' && pos + 1 < input.Length) {
	                    switch (input[pos + 1]) {
	                        case '"':   pos += 2; stringValue += '"'; break;
	                        case '\\':  pos += 2; stringValue += '\\'; break;
	                        case '/':   pos += 2; stringValue += '/'; break;
	                        case 'b':   pos += 2; stringValue += '\b'; break;
	                        case 'f':   pos += 2; stringValue += '\f'; break;
	                        case 'n':   pos += 2; stringValue += '\n'; break;
	                        case 'r':   pos += 2; stringValue += '\r'; break;
	                        case 't':   pos += 2; stringValue += '\t'; break;
	                        case 'u':
						        if (pos + 6 <= input.Length) {
									char[] tmp = new char[4];
									Array.Copy(input, pos+2, tmp, 0, 4);
									uint utf32 = UInt32.Parse(new string(tmp), System.Globalization.NumberStyles.HexNumber);
									stringValue += (char)utf32;
									pos += 6;
						        } else {
									stringValue += input[pos++];
						        }
						        break;
	                        default:
								stringValue += input[pos++];
	                            break;
	                    }
	                }
					else {
						stringValue += input[pos++];
					}
				}
				if (pos < input.Length && input[pos] == '"') {
		            pos++;
					return Token.String;
				}
			}
			
			return Token.None;
		}
	}
	#endregion // Deserialization of JSONData
	
	#endregion // Json serialization
