using System;

namespace App.Serialization {
	/// <summary>
	/// A column of a cache table: its name (a), its position (N), its data type code (h) and its
	/// size (e).
	/// </summary>
	internal class FieldDescriptor {
		public readonly string a;
		public readonly int N;
		public readonly int h;
		public readonly int e;
		public FieldDescriptor(string name, int ordinal) : this(name, ordinal, 16, 255) {
		}
		public FieldDescriptor(string name, int ordinal, int dataType, int size) {
			a = name;
			N = ordinal;
			h = dataType;
			e = size;
		}
	}
}
