/*
 * Extension and static helpers that turn objects into JSON text, parse JSON text or bytes into
 * Newtonsoft tokens, bind tokens to typed objects, merge objects and save or load JSON files.
 * Typed values are written with camelCase property names, dictionary keys left as written, enums
 * as names, and date-like strings left as strings. Every parsing path runs through ParseToJToken,
 * and every typed result comes out of ToObject<T>(JToken), which rejects a null result. JToken and
 * JObject overloads serialize with formatting alone and skip the camelCase settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Dravonor.Synapse.VxAgent.Agent {
	public static class JsonUtil {

		#region As(Indented|Compact)JsonString

		/// <summary>
		/// Holds the same options as the compact settings below except Formatting; a change to
		/// naming, enum or date handling has to be made in both.
		/// </summary>
		private static JsonSerializerSettings CamelCaseIndentedSerializerSettings = new JsonSerializerSettings {
			ContractResolver = new CamelCasePropertyNamesContractResolver {
				NamingStrategy = new CamelCaseNamingStrategy {
					ProcessDictionaryKeys = false
				}
			},
			Converters = new List<JsonConverter> {
				new StringEnumConverter()
			},
			Formatting = Formatting.Indented,
			DateParseHandling = DateParseHandling.None
		};
		/// <summary>
		/// Built once and reused by FromObject calls wherever a token is made from a plain object.
		/// </summary>
		private static JsonSerializer CamelCaseIndentedSerializer = JsonSerializer.CreateDefault(CamelCaseIndentedSerializerSettings);

		private static JsonSerializerSettings CamelCaseCompactSerializerSettings = new JsonSerializerSettings {
			ContractResolver = new CamelCasePropertyNamesContractResolver {
				NamingStrategy = new CamelCaseNamingStrategy {
					ProcessDictionaryKeys = false
				}
			},
			Converters = new List<JsonConverter> {
				new StringEnumConverter()
			},
			Formatting = Formatting.None,
			DateParseHandling = DateParseHandling.None
		};
		private static JsonSerializer CamelCaseCompactSerializer = JsonSerializer.CreateDefault(CamelCaseCompactSerializerSettings);

		public static string AsIndentedJsonString<T>(this T obj) {
			return JsonConvert.SerializeObject(obj, CamelCaseIndentedSerializerSettings);
		}

		public static string AsIndentedJsonString(this JToken jtok) {
			return JsonConvert.SerializeObject(jtok, Formatting.Indented);
		}

		public static string AsIndentedJsonString(this JObject jobj) {
			return JsonConvert.SerializeObject(jobj, Formatting.Indented);
		}

		public static string AsCompactJsonString<T>(this T obj) {
			return JsonConvert.SerializeObject(obj, CamelCaseCompactSerializerSettings);
		}

		public static string AsCompactJsonString(this JObject jobj) {
			return JsonConvert.SerializeObject(jobj, Formatting.None);
		}

		public static string AsCompactJsonString(this JToken jtok) {
			return JsonConvert.SerializeObject(jtok, Formatting.None);
		}

		#endregion
		#region ToObject

		/// <summary>
		/// The compact serializer binds camelCase JSON names back to members; a JSON null or a
		/// value that binds to null throws instead of returning null.
		/// </summary>
		public static T ToObject<T>(JToken jtok) {
			T obj = jtok.ToObject<T>(CamelCaseCompactSerializer);
			if (obj == null) {
				throw new ArgumentException("value not convertible to object");
			}
			return obj;
		}

		public static T ToObject<T>(string json) {
			return ToObject<T>(ParseToJToken(json));
		}

		/// <summary>
		/// Text and byte inputs are parsed as JSON text; any other object is serialized into a
		/// token, so a string is never wrapped as a JSON string value.
		/// </summary>
		public static JToken ParseToJToken(object json) {
			switch (json) {
				case string str:
					return JTokenParsePlain(str);
				case ArraySegment<byte> segment:
					// Only the segment's window is decoded, for example Offset 4 and Count 10
					// decode bytes 4 through 13 of the backing array.
					return JTokenParsePlain(Encoding.UTF8.GetString(segment.Array, segment.Offset, segment.Count));
				case byte[] arr:
					return JTokenParsePlain(Encoding.UTF8.GetString(arr));
				default:
					return JToken.FromObject(json, CamelCaseIndentedSerializer);
			}
		}

		/// <summary>
		/// With date parsing off, a value such as "2020-01-01T00:00:00Z" stays a string token, so
		/// re-serializing gives back the same text.
		/// </summary>
		private static JToken JTokenParsePlain(string jsonStr) {
			using JsonReader reader = new JsonTextReader(new StringReader(jsonStr)) {
				DateParseHandling = DateParseHandling.None
			};
			return JToken.Load(reader);
		}

		public static T ToObject<T>(object json) {
			return ToObject<T>(ParseToJToken(json));
		}

		public static T ToObject<T>(object json, string selectPath) {
			// errorWhenNoMatch makes a missing path throw rather than yield null.
			JToken jtok = ParseToJToken(json).SelectToken(selectPath, errorWhenNoMatch: true);
			if (jtok == null) {
				return default;
			}
			return ToObject<T>(jtok);
		}

		#endregion
		#region JObject Manipulation

		public static JObject JObjectFromObject<T>(T obj) {
			if (obj == null) {
				throw new ArgumentNullException();
			}

			// Anything whose JSON is not an object, such as a list that becomes a JArray, is
			// rejected here.
			if (JToken.FromObject(obj, CamelCaseIndentedSerializer) is JObject jobj) {
				return jobj;
			} else {
				throw new ArgumentException("value not convertible to JSON object");
			}
		}

		public static void MergeJObject(JObject dest, JObject source) {
			// Modifies dest in place; arrays are appended, so dest [1,2] merged with source [3]
			// gives [1,2,3].
			dest.Merge(source, new JsonMergeSettings {
				MergeArrayHandling = MergeArrayHandling.Concat
			});
		}

		#endregion
		#region File IO

		public static async Task SaveToFile<T>(T obj, string filePath) {
			string asStr = AsIndentedJsonString(obj);
			byte[] encodedStr = Encoding.UTF8.GetBytes(asStr);
			// GetFullPath keeps a bare file name from giving an empty directory name; missing
			// parent folders are created.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
			// File.Create truncates an existing file, so the old contents are replaced entirely.
			using var fs = File.Create(filePath);
			await fs.WriteAsync(encodedStr, 0, encodedStr.Length);
		}

		public static async Task<JObject> LoadJObjectFromFile(string filePath) {
			using FileStream fs = File.OpenRead(filePath);
			using var tr = new StreamReader(fs);
			string fileContents = await tr.ReadToEndAsync();
            // The root must be a JSON object; unlike ParseToJToken, this uses the reader's default
            // date handling.
            return JObject.Parse(fileContents);
		}

		public static async Task<T> LoadFromFile<T>(string filePath) {
			// The JObject matches the JToken overload, so it is bound directly without being
			// parsed again.
			return ToObject<T>(await LoadJObjectFromFile(filePath));
		}

		#endregion

		/// <summary>
		/// If JSON input, output will be normalized by Newtonsoft equivalent of JSON.stringify(&lt;JSON from input&gt;).
		/// If non-JSON input, output will be the input.
		/// </summary>
		public static object NormalizeJson(object obj, bool indended = false) {
			if (obj == null) {
				throw new ArgumentNullException("obj is null");
			}
			// Text that is not valid JSON makes parsing throw and falls through to the catch;
			// other objects come back as their JSON text, e.g. "{ \"a\" : 1 }" becomes {"a":1}.
			try {
				// Round-trip non-JSON input back as itself
				return ParseToJToken(obj).ToString(indended ? Formatting.Indented : Formatting.None);
			}
			catch {
				return obj;
			}
		}

		public static T SerializationCopy<T>(T value) where T : class {
			// Uses the default serializer, not the camelCase settings, so only members that
			// serializer writes survive the copy.
			var intermediate = JObject.FromObject(value);
			var copy = intermediate.ToObject<T>();
			if (copy == null) {
				throw new NullReferenceException();
			}
			return copy;
		}

		public static string ServiceAssemblyDirectory {
			get {
				// CodeBase is a file URI; UriBuilder extracts its path part, still %-escaped (a space is %20).
				var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
				// Unescaping before taking the directory turns %20 back into spaces in the
				// returned path.
				return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
			}
		}

		public static string ServiceAssemblyDirectoryFile(string relativePath) {
			// GetFullPath also collapses segments, so "..\\cfg\\a.json" resolves to the folder
			// above the assembly's directory.
			return Path.GetFullPath(Path.Combine(ServiceAssemblyDirectory, relativePath));
		}
	}
}
