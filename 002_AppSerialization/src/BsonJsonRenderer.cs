using System;
using System.Globalization;
using System.Text;

namespace App.Serialization {
	/// <summary>
	/// Renders a document (type 3) or array (type 4) element as JSON text: Write takes the element, GetJson
	/// gives the text. Numbers and booleans are written bare, null (10) and undefined (6) as null,
	/// every other value as a JSON string.
	/// </summary>
	internal sealed class BsonJsonRenderer {
		private readonly StringBuilder text = new StringBuilder();

		public BsonJsonRenderer(bool flattenObjects, bool flattenArrays) {
		}

		public void Write(BsonElement element) {
			text.Length = 0;
			Render(element);
		}

		public object GetJson() {
			return text.ToString();
		}

		private void Render(BsonElement element) {
			switch (element.TypeCode) {
			case 3:
			case 4:
				bool isArray = element.TypeCode == 4;
				text.Append(isArray ? '[' : '{');
				for (int i = 0; i < element.GetChildCount(); i++) {
					BsonElement child = element.GetChildAt(i);
					if (i > 0) {
						text.Append(',');
					}
					if (!isArray) {
						Quote(child.Name);
						text.Append(':');
					}
					Render(child);
				}
				text.Append(isArray ? ']' : '}');
				break;
			case 1:
			case 16:
			case 18:
			case 19:
				text.Append(Convert.ToString(element.Value, CultureInfo.InvariantCulture));
				break;
			case 8:
				text.Append(Convert.ToString(element.Value, CultureInfo.InvariantCulture).ToLowerInvariant());
				break;
			case 6:
			case 10:
				text.Append("null");
				break;
			default:
				Quote(Convert.ToString(element.Value, CultureInfo.InvariantCulture));
				break;
			}
		}

		private void Quote(string value) {
			text.Append('"');
			foreach (char ch in value ?? "") {
				if (ch == '"' || ch == '\\') {
					text.Append('\\').Append(ch);
				} else if (ch < ' ') {
					text.Append("\\u").Append(((int)ch).ToString("x4"));
				} else {
					text.Append(ch);
				}
			}
			text.Append('"');
		}
	}
}
