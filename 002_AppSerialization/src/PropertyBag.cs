using System;
using System.Collections;
using System.Xml;

namespace App.Serialization {
	/// <summary>
	/// Named option values.
	/// </summary>
	internal class PropertyBag : Hashtable {
		/// <summary>
		/// Sets a value, replacing any value under that name.
		/// </summary>
		public void Put(string name, object value) {
			this[name] = value;
		}
	}

	/// <summary>
	/// Reads the elements at a path of an XML snippet (e.g. &lt;Root&gt;&lt;Info name="n"&gt;v&lt;/Info&gt;&lt;/Root&gt;)
	/// in order: the result is [name1, value1, name2, value2, ...].
	/// </summary>
	internal class ItemListBuilder {
		private string path;
		private readonly WrappedList<string> items = new WrappedList<string>();
		/// <summary>
		/// Sets the element path, e.g. "/Root/Info".
		/// </summary>
		public void SetPath(string path) {
			this.path = path;
		}
		/// <summary>
		/// Reads the snippet.
		/// </summary>
		public void Parse(string xml) {
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			foreach (XmlElement element in document.SelectNodes(path)) {
				items.Add(element.GetAttribute("name"));
				items.Add(element.InnerText);
			}
		}
		public WrappedList<string> GetItems() {
			return items;
		}
	}

	/// <summary>
	/// Like ItemListBuilder, but the values read are given as a PropertyBag: name attribute -> element text.
	/// </summary>
	internal class PropertyBagBuilder : ItemListBuilder {
		public PropertyBag GetPropertyBag() {
			PropertyBag bag = new PropertyBag();
			for (int i = 0; i < GetItems().GetItemCount(); i += 2) {
				bag.Put(GetItems().GetItemAt(i), GetItems().GetItemAt(i + 1));
			}
			return bag;
		}
	}
}
