using System;

namespace App.Serialization {
	/// <summary>
	/// A column of a cache table: its name, its position, its data type code and its
	/// size.
	/// </summary>
	internal class FieldDescriptor {
		public readonly string Name;
		public readonly int Ordinal;
		public readonly int DataType;
		public readonly int Size;
		public FieldDescriptor(string name, int ordinal) : this(name, ordinal, 16, 255) {
		}
		public FieldDescriptor(string name, int ordinal, int dataType, int size) {
			Name = name;
			Ordinal = ordinal;
			DataType = dataType;
			Size = size;
		}
	}
}
