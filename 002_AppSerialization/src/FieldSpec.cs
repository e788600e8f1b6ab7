using System;

namespace App.Serialization {
	/// <summary>
	/// A tree of document paths. A spec built from "a, b.c" is a root without a name whose children
	/// are "a" (a leaf) and "b" (with the leaf "c"); paths with a common start share its nodes.
	/// </summary>
	internal sealed class FieldSpec {
		/// <summary>The name of this node (null at the root).</summary>
		internal string Name;
		/// <summary>The children, or null for a leaf.</summary>
		internal WrappedList<FieldSpec> Children;
		/// <summary>True for a leaf.</summary>
		internal bool IsLeaf;
		/// <summary>The index of the value the spec fills in a row.</summary>
		public int Index;

		private FieldSpec(string name) {
			Name = name;
			IsLeaf = true;
		}

		/// <summary>One path, its parts separated by '.'.</summary>
		public static FieldSpec Create(string name, string alias) {
			return Parse(name, alias, ",", '.');
		}

		/// <summary>One spec per name of the comma-separated list; Index is the position in the list.</summary>
		public static FieldSpec[] CreateMany(string names, string aliases) {
			string[] nameList = names.Split(',');
			FieldSpec[] specs = new FieldSpec[nameList.Length];
			for (int i = 0; i < nameList.Length; i++) {
				string name = nameList[i].Trim();
				specs[i] = Create(name, name);
				specs[i].Index = i;
			}
			return specs;
		}

		/// <summary>
		/// The paths of a list separated by listSeparator, the parts of each path separated by
		/// pathSeparator, as one tree.
		/// </summary>
		public static FieldSpec Parse(string names, string aliases, string listSeparator, char pathSeparator) {
			FieldSpec root = new FieldSpec(null);
			foreach (string path in names.Split(new string[] { listSeparator }, StringSplitOptions.None)) {
				FieldSpec node = root;
				foreach (string part in path.Trim().Split(pathSeparator)) {
					node = node.GetOrAddChild(part);
				}
			}
			return root;
		}

		/// <summary>The names along the first path, joined by separator ("a.b.c" gives "a_b_c" for "_").</summary>
		public static string GetFlatName(FieldSpec spec, string separator) {
			string name = null;
			for (FieldSpec node = spec; node.Children != null; ) {
				node = node.Children.GetItemAt(0);
				name = name == null ? node.Name : name + separator + node.Name;
			}
			return name;
		}

		/// <summary>True when the name is an array position (digits only).</summary>
		public static bool IsArrayIndex(string name) {
			if (string.IsNullOrEmpty(name)) {
				return false;
			}
			foreach (char c in name) {
				if (c < '0' || c > '9') {
					return false;
				}
			}
			return true;
		}

		private FieldSpec GetOrAddChild(string name) {
			if (Children == null) {
				Children = new WrappedList<FieldSpec>();
				IsLeaf = false;
			}
			for (int i = 0; i < Children.GetItemCount(); i++) {
				if (string.Equals(Children.GetItemAt(i).Name, name)) {
					return Children.GetItemAt(i);
				}
			}
			FieldSpec child = new FieldSpec(name);
			Children.Add(child);
			return child;
		}
	}
}
