/*
 * Reads and writes Unity Vector3 and Quaternion values for Json.NET as objects with named numeric
 * properties: x, y, z, and w for rotations. Reading walks the object one property at a time and
 * fills the matching component. Missing components keep the starting value, a zero vector or the
 * identity rotation. Unknown numeric properties are ignored, nested objects and arrays are
 * skipped, and a malformed token ends the read early with the partly filled value rather than
 * throwing. Writing emits the components in a fixed order.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;

public class JsonUnityConverter : JsonConverter {

	public override bool CanRead {
		get {
			return true;
		}
	}

	public override bool CanWrite {
		get {
			return true;
		}
	}

	public override bool CanConvert( Type objectType ) {
		return objectType == typeof( Vector3 ) || objectType == typeof( Quaternion );
	}

	public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer ) {
		if (objectType == typeof( Vector3 )) {
			Vector3 vec = Vector3.zero;
			// Any token other than an object start, such as null, gives the zero vector.
			if (reader.TokenType != JsonToken.StartObject) {
				return vec;
			}
			reader.Read();
			while (reader.TokenType != JsonToken.EndObject) {
				// A token that is not a property name stops reading and returns what has been
				// filled so far.
				if (reader.TokenType != JsonToken.PropertyName) {
					return vec;
				}
				string propName = reader.Value.ToString();
				reader.Read();
				// Float and Integer tokens are both taken, so an integer written as 1 rather than 1.0
				// is read as that component's value.
				if (reader.TokenType == JsonToken.Float || reader.TokenType == JsonToken.Integer) {
					double? propValue = Convert.ToDouble( reader.Value );
					reader.Read();
					if (propName == null || !propValue.HasValue) {
						return vec;
					}
					float val = (float)propValue.Value;
					// Names are matched case-sensitively, e.g. {"x":1,"y":2.5} gives (1, 2.5, 0)
					// and "X" would be ignored.
					if (propName == "x") {
						vec.x = val;
					}
					if (propName == "y") {
						vec.y = val;
					}
					if (propName == "z") {
						vec.z = val;
					}
				} else if (reader.TokenType == JsonToken.StartObject) {
					while (reader.TokenType != JsonToken.EndObject) {
						reader.Read();
					}
				} else if (reader.TokenType == JsonToken.StartArray) {
					while (reader.TokenType != JsonToken.EndArray) {
						reader.Read();
					}
				}
			}
			return vec;
		}

		if (objectType == typeof( Quaternion )) {
			// Starts from identity, so an object without "w", such as {"x":0,"y":0,"z":0}, still
			// yields w = 1.
			Quaternion rot = Quaternion.identity;
			if (reader.TokenType != JsonToken.StartObject) {
				return rot;
			}
			reader.Read();
			while (reader.TokenType != JsonToken.EndObject) {
				if (reader.TokenType != JsonToken.PropertyName) {
					return rot;
				}
				string propName = reader.Value.ToString();
				reader.Read();
				if (reader.TokenType == JsonToken.Float || reader.TokenType == JsonToken.Integer) {
					double? propValue = Convert.ToDouble( reader.Value );
					reader.Read();
					if (propName == null || !propValue.HasValue) {
						return rot;
					}
					float val = (float)propValue.Value;
					if (propName == "x") {
						rot.x = val;
					}
					if (propName == "y") {
						rot.y = val;
					}
					if (propName == "z") {
						rot.z = val;
					}
					if (propName == "w") {
						rot.w = val;
					}
				} else if (reader.TokenType == JsonToken.StartObject) {
					while (reader.TokenType != JsonToken.EndObject) {
						reader.Read();
					}
					reader.Read();
				} else if (reader.TokenType == JsonToken.StartArray) {
					while (reader.TokenType != JsonToken.EndArray) {
						reader.Read();
					}
					reader.Read();
				}
			}
			return rot;
		}

		// Any other type is returned unchanged as the existing value.
		return existingValue;
	}

	public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer ) {
		// Writes an object with x, y, z in that order, e.g. {"x":..,"y":..,"z":..}, which ReadJson
		// reads back.
		if (value is Vector3) {
			Vector3? vec = value as Vector3?;
			if (vec.HasValue) {
				writer.WriteStartObject();
				writer.WritePropertyName( "x" );
				writer.WriteValue( vec.Value.x );
				writer.WritePropertyName( "y" );
				writer.WriteValue( vec.Value.y );
				writer.WritePropertyName( "z" );
				writer.WriteValue( vec.Value.z );
				writer.WriteEndObject();
			} else {
				writer.WriteNull();
			}
		}
		// Rotations are written as all four raw components rather than Euler angles.
		if (value is Quaternion) {
			Quaternion? rot = value as Quaternion?;
			if (rot.HasValue) {
				writer.WriteStartObject();
				writer.WritePropertyName( "x" );
				writer.WriteValue( rot.Value.x );
				writer.WritePropertyName( "y" );
				writer.WriteValue( rot.Value.y );
				writer.WritePropertyName( "z" );
				writer.WriteValue( rot.Value.z );
				writer.WritePropertyName( "w" );
				writer.WriteValue( rot.Value.w );
				writer.WriteEndObject();
			} else {
				writer.WriteNull();
			}
		}
	}
}
